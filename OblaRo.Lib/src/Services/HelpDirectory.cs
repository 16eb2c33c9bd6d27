/*
 * Maps help topics to URIs, reading and rebuilding the map under SyncLock. SetHelpTopics replaces
 * the whole map from a list, then invalidates all commands so that help actions can re-query
 * whether they are available. A lookup reports no topic unless one of the online help-link
 * features is enabled.
 */
using Autofac;
using OblaRo.Commands;
using OblaRo.Models;

namespace OblaRo.Services;

[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(IHelpDirectory))]
public class HelpDirectory : ServiceBase, IHelpDirectory
{
    private Dictionary<HelpTopic, string> HelpTopics { get; } = new();

    public HelpDirectory(ICommandManager commandManager, Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        CommandManager = commandManager;
    }

    /// <summary>
    /// Returns null whenever HasTopic is false, including when the help-link features are off.
    /// </summary>
    public string? GetTopicUri(HelpTopic topic)
    {
        using var __ = SyncLock.Lock();
        if (!HasTopic(topic))
            return null;

        return HelpTopics[topic];
    }

    public bool HasTopic(HelpTopic topic)
    {
        if (!Globals.HasFeature(Feature.HelpLinks_OnlineDynamic) && !Globals.HasFeature(Feature.HelpLinks_OnlineStatic))
            return false;

        using var __ = SyncLock.Lock();
        return HelpTopics.ContainsKey(topic);
    }

    public void SetHelpTopics(ICollection<HelpTopicUri> topics)
    {
        using (SyncLock.Lock())
        {
            HelpTopics.Clear();
            foreach (var topic in topics)
            {
                // Topic names are parsed case-insensitively. Unknown names, blank URIs and
                // repeated topics are skipped, so the first entry for a topic wins.
                if (!Enum.TryParse<HelpTopic>(topic.HelpTopic, true, out var topicId))
                    continue;

                if (HelpTopics.ContainsKey(topicId))
                    continue;
                if (string.IsNullOrWhiteSpace(topic.Uri))
                    continue;

                HelpTopics.Add(topicId, topic.Uri);
            }
        }

        // This runs after the lock is released.
        CommandManager.InvalidateAll();
    }

    private ICommandManager CommandManager { get; }
}
