/*
 * A registry that maps help topics to URIs, filled through SetHelpTopics and queried one topic at
 * a time.
 */
using System.Collections.Generic;
using OblaRo.Models;

namespace OblaRo.Services
{
    public interface IHelpDirectory
    {
        string GetTopicUri(HelpTopic topic);
        bool HasTopic(HelpTopic topic);
        void SetHelpTopics(ICollection<HelpTopicUri> topics);
    }
}
