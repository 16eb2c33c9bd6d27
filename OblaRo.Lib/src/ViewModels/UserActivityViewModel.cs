/*
 * Describes one user's activity on a record source at a given time, for display. A Select
 * operation counts as read-only viewing; any other operation is treated as a write and captioned
 * "made changes". FriendlyTime is phrased relative to the current clock and goes stale, so callers
 * refresh it through RaiseFriendlyTimePropertyChanged.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;

namespace OblaRo.ViewModels
{
    public class UserActivityViewModel
        : ViewModelBase
    {
        public UserActivityViewModel(User user, RecordSourceOperation op, DateTime time, IViewModelContext context)
            : base(context)
        {
            User = user;
            Operation = op;
            Time = time;

            ActivityCaption = op == RecordSourceOperation.Select
                ? "viewing"
                : "made changes";
        }

        public void RaiseFriendlyTimePropertyChanged() 
            => OnPropertyChanged(nameof(FriendlyTime));

        public User User { get; }
        public RecordSourceOperation Operation { get; }
        public DateTime Time { get; }
        /// <summary>
        /// Passing false treats Time as local time, compared against DateTime.Now.
        /// </summary>
        public string FriendlyTime => Time.Humanize(false, DateTime.Now);

        public bool IsReadOnly => Operation == RecordSourceOperation.Select;
        public bool IsWrite => !IsReadOnly;

        public string ActivityCaption { get; }
    }
}
