/*
 * Takes a snapshot of the machine name, user, host address and entry assembly when constructed;
 * LogManager writes these values into the session row of each new log database. Every value is
 * read through Try, so a failing lookup gives an empty string instead of throwing.
 */
using System;
using System.Net;
using System.Reflection;
using System.IO;

namespace Gardezo.DLog;

/// <summary>
/// Describes the machine, user and application of a logging session.
/// </summary>
public record class SessionInfo
{
    #region [ Members ]

    // Fields
    private static readonly Assembly ParentAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();

    #endregion

    #region [ Constructors ]

    public SessionInfo()
    {
        Timestamp = DateTime.Now;

        MachineName = Try(() => Environment.MachineName);
        // Takes the first address of the host entry, which may be IPv6 unlike GetLocalIPAddress;
        // an empty address list ends in an empty string through Try.
        IPAddress = Try(() => Dns.GetHostEntry(Dns.GetHostName()).AddressList[0].ToString());
        CurrentUser = Try(() => Environment.UserDomainName + "\\" + Environment.UserName);
        ApplicationDomain = Try(() => AppDomain.CurrentDomain.FriendlyName);
        AssemblyLocation = Try(() => ParentAssembly.Location);
        AssemblyFullName = Try(() => ParentAssembly.FullName);
        AssemblyVersion = Try(() => ParentAssembly.GetName().Version?.ToString() ?? "");
        // The build date is the assembly file's last write time in local time, formatted as
        // yyyy-MM-dd HH:mm:ss.
        AssemblyBuildDate = Try(() => File.GetLastWriteTime(ParentAssembly.Location).ToString("yyyy-MM-dd HH:mm:ss"));
    }

    /// <summary>
    /// Creates a copy of an existing <see cref="SessionInfo"/>.
    /// </summary>
    protected SessionInfo(SessionInfo original)
    {
        // Copies every property; a with expression on this record calls this constructor.
        Timestamp = original.Timestamp;
        MachineName = original.MachineName;
        IPAddress = original.IPAddress;
        CurrentUser = original.CurrentUser;
        ApplicationDomain = original.ApplicationDomain;
        AssemblyLocation = original.AssemblyLocation;
        AssemblyFullName = original.AssemblyFullName;
        AssemblyVersion = original.AssemblyVersion;
        AssemblyBuildDate = original.AssemblyBuildDate;
    }

    #endregion

    #region [ Properties ]

    public DateTime Timestamp { get; init; }

    public string MachineName { get; init; }

    public string IPAddress { get; init; }

    public string CurrentUser { get; init; }

    public string ApplicationDomain { get; init; }

    public string AssemblyLocation { get; init; }

    public string AssemblyFullName { get; init; }

    public string AssemblyVersion { get; init; }

    public string AssemblyBuildDate { get; init; }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Catches every exception, so a lookup that throws gives an empty string; a lookup that
    /// returns null still gives null.
    /// </summary>
    private static string Try(Func<string> func)
    {
        try
        {
            return func();
        }
        catch
        {
            return "";
        }
    }

    #endregion
};
