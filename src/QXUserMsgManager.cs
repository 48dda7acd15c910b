/*
 * Holds process-wide static state for user messaging: a topic list, a channel of QXPubMsgItem per
 * user id, a shared message channel, and log settings. Only adding and removing topics has logic
 * here.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using QXLib.Extensions;

namespace CYTEVIO
{
    public record QXUserSubscriptionItem
    {
        public string UserID { get; set; } = null!;
        public string Topic { get; set; } = null!;
        public bool IsActive { get; set; } = true;
    }
    public struct QXPubMsgItem
    {
        public string UserID { get; set; }
        public string Topic { get; set; }
        public DateTime MsgTime { get; set; }
    }
    public static class QXUserMsgManager
    {
        public static QXImmutableList<string> TopicList = new QXImmutableList<string>();
        public static ConcurrentDictionary<string, Channel<QXPubMsgItem>> UserChannels = new ConcurrentDictionary<string, Channel<QXPubMsgItem>>();
        public static string LogPrefix = "log";
        public static string LogFolder = "";
        public static string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";
        public static Channel<QXPubMsgItem> MessageDataChannel { get; private set; }
        public static void AddTopic(string topic)
        {
            // Matching uses case-sensitive string equality, so "News" and "news" are distinct
            // topics, and adding an existing topic leaves a single entry.
            TopicList.AddOrUpdate(t => t == topic, topic);
        }
        public static void RemoveTopic(string topic)
        {
            // Removes every entry equal to the topic; an absent topic changes nothing.
            TopicList.RemoveAll(t => t == topic);
        }

    }
}
