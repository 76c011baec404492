/*
 * Integer codes that each message class writes as array element 0; the values are explicit, so
 * reordering members keeps them fixed.
 */
namespace Gardezo.UnifyApi
{
    internal enum MessageType
    {
        Welcome = 0,
        Call = 1,
        CallResult = 2,
        CallError = 3,
        Subscribe = 4,
        Unsubscribe = 5,
        Event = 6,
        StreamCompleted = 7,
        StreamError = 8,
        StreamNext = 9,
        StreamSubscribe = 10,
        StreamUnsubscribe = 11,
    }
}
