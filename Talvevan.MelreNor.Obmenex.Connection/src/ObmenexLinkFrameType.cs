/*
 * Lists seven link frame kinds with explicit integer values, so reordering members keeps every
 * value unchanged.
 */
namespace Talvevan.MelreNor.Obmenex.Connection
{
    public enum ObmenexLinkFrameType
    {
        PingingDevice = 0,
        RequestExpectingReply = 1,
        RequestNotExpectingReply = 2,
        Reply = 3,
        Broadcast = 4,
        ReplyTimeout = 5,
        DelayedResponse = 6,
    }
}
