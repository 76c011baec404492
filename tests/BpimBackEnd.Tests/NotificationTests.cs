/*
 * Exercises notifications over the WebSocket protocol against the shared back end. Clients
 * subscribe to the added, removed and cleared events. They change the list with AddNotification,
 * RemoveNotification and ClearNotifications, and read it back with GetNotifications. The cases are
 * a detached connection, an instrument with a controlling and a viewing connection, and a group;
 * one more test looks up a text in the string catalogue directly.
 */
using System.Text.Json.Nodes;

namespace BpimBackEnd.Tests;

/// <summary>
/// Notifications over the WebSocket protocol: a connection's own list while it is attached to
/// nothing, and an instrument's or a group's list shared by the connections attached to it.
/// </summary>
public class NotificationTests : IClassFixture<BackEndFixture>
{
    private readonly BackEnd m_backEnd;

    public NotificationTests(BackEndFixture fixture) => m_backEnd = fixture.BackEnd;

    /// <summary>
    /// Builds the argument for AddNotification; only the title varies, so the tests tell
    /// notifications apart by title.
    /// </summary>
    private static object Note(string title) => new { Type = "Message", Title = title, Summary = "s", Details = "" };

    /// <summary>
    /// Returns the titles in the order GetNotifications lists them.
    /// </summary>
    private static async Task<List<string>> Titles(BpimClient client) =>
        (await client.Call("GetNotifications"))!.AsArray().Select(n => (string)n!["Title"]!).ToList();

    /// <summary>
    /// The tests call this before changing any list, so the events they wait for or count are
    /// raised after the subscriptions.
    /// </summary>
    private static async Task SubscribeAll(BpimClient client)
    {
        foreach (var name in new[] { "NotificationAdded", "NotificationRemoved", "NotificationsCleared" })
            await client.Subscribe(name);
    }

    [Fact]
    public async Task A_connection_adds_removes_and_clears_its_own_notifications_with_events_to_it_alone()
    {
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        await using var other = await BpimClient.Connect(m_backEnd.WebSocketPort);
        await SubscribeAll(client);
        await SubscribeAll(other);

        await client.Call("AddNotification", Note("First"));
        await client.Call("AddNotification", Note("Second"));
        // An event is an array whose element 2 is its payload, here the added notification; the
        // predicate skips the event for First.
        var added = (await client.WaitForEvent("NotificationAdded", e => (string)e[2]!["Title"]! == "Second"))[2]!;
        // The Id is assigned by the server and only learnt from the event, and RemoveNotification
        // needs it.
        int second = (int)added["Id"]!;
        Assert.Equal(["First", "Second"], await Titles(client));
        // The other connection is also attached to nothing, yet its own list stays empty.
        Assert.Empty(await Titles(other));

        await client.Call("RemoveNotification", second);
        // The removed event's payload is just the Id, not the whole notification.
        Assert.Equal(second, (int)(await client.WaitForEvent("NotificationRemoved"))[2]!);
        Assert.Equal(["First"], await Titles(client));

        await client.Call("ClearNotifications");
        await client.WaitForEvent("NotificationsCleared");
        Assert.Empty(await Titles(client));
        // The other connection subscribed to the same events, yet it recorded none, so the events
        // went only to the connection that made the changes.
        Assert.Empty(other.Events("NotificationAdded"));
        Assert.Empty(other.Events("NotificationsCleared"));
    }

    [Fact]
    public async Task An_instruments_notifications_reach_every_attached_connection_and_only_the_master_changes_them()
    {
        await using var master = await BpimClient.Connect(m_backEnd.WebSocketPort);
        await using var viewer = await BpimClient.Connect(m_backEnd.WebSocketPort);
        // Neither connection calls SetMaster; the assertions below expect the first one to attach
        // to be the controlling one.
        Assert.True((bool)(await master.Call("Attach", 2))!);
        Assert.True((bool)(await viewer.Call("Attach", 2))!);
        await SubscribeAll(master);
        await SubscribeAll(viewer);

        await master.Call("AddNotification", Note("Cable check"));
        // The viewer gets the master's addition as an event, so both see one shared list.
        await viewer.WaitForEvent("NotificationAdded", e => (string)e[2]!["Title"]! == "Cable check");
        Assert.Contains("Cable check", await Titles(viewer));

        // A viewer's AddNotification fails with a call exception carrying this message.
        var refused = await Assert.ThrowsAsync<BpimCallException>(() => viewer.Call("AddNotification", Note("Not mine")));
        Assert.Equal("Non-controlling client cannot perform this operation", refused.Message);
        // The viewer's clear raises no error, yet it empties nothing: the master still lists the
        // note and no cleared event reaches the viewer.
        await viewer.Call("ClearNotifications");
        Assert.Contains("Cable check", await Titles(master));
        Assert.Empty(viewer.Events("NotificationsCleared"));

        // Only the master's clear empties the shared list, and the viewer gets the cleared event.
        await master.Call("ClearNotifications");
        await viewer.WaitForEvent("NotificationsCleared");
        Assert.Empty(await Titles(viewer));
    }

    [Fact]
    public async Task A_groups_notifications_are_listed_and_cleared_for_its_connection()
    {
        await using var client = await BpimClient.Connect(m_backEnd.WebSocketPort);
        // The call does not return the new group's id, so it is found by name in the system
        // configuration.
        await client.Call("AddInstrumentGroup", "Notified", "Combined", new[] { 6, 7 });
        var id = (await client.Call("GetSystemConfiguration"))!["InstrumentGroups"]!.AsObject().Single(g => (string)g.Value!["Name"]! == "Notified").Key;
        // Group ids are the string keys of InstrumentGroups and are passed to Attach like
        // instrument ids.
        Assert.True((bool)(await client.Call("Attach", int.Parse(id)))!);
        await SubscribeAll(client);

        await client.Call("AddNotification", Note("Group check"));
        await client.WaitForEvent("NotificationAdded", e => (string)e[2]!["Title"]! == "Group check");
        Assert.Contains("Group check", await Titles(client));

        await client.Call("ClearNotifications");
        await client.WaitForEvent("NotificationsCleared");
        Assert.Empty(await Titles(client));
    }

    [Fact]
    public void Notification_texts_come_from_the_english_catalogue()
    {
        var english = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
        // T looks up the given key in the catalogue for the given culture.
        Assert.Equal("Interlock open", Gardezo.BpimBackEnd.Strings.T(english, "InterlockOpen_Title"));
    }
}
