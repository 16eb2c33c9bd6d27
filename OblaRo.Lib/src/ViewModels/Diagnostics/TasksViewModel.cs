using System;
using System.Collections.Generic;
using MvvmCross.Base;
using MvvmCross.ViewModels;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Diagnostics
{
	/// <summary>
	/// A view model that represent the background work queue.
	/// </summary>
	[ServiceRegistration(ServiceInstanceScope.SingleInstance, typeof(ITasksViewModel))]
	public class TasksViewModel : DockableViewModelBase, ITasksViewModel
	{
		private IReadOnlyList<IWork> _tasks;

        /// <summary>
        /// Initializes a new instance of the <see cref="TasksViewModel"/> class.
        /// </summary>
        /// <param name="workQueue">The work queue.</param>
		/// <param name="viewModelContext">The view model context.</param>
		public TasksViewModel(IWorkQueue workQueue, IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			this.DisplayName = "Background Tasks";
			this.WorkQueue = workQueue;
		}

		/// <inheritdoc />
        protected override void OnViewAppeared()
        {
			// Subscribed only while the view is shown, and removed in OnViewDisappeared, so a
			// hidden pane does no refreshes and holds no handler on the queue.
			this.WorkQueue.ActiveWorkCountChanged += this.BackgroundworkQueue_TaskCountChanged;

			base.OnViewAppeared();

			// Refreshes once on appearing because the count may have changed while the view was
			// hidden.
			Refresh();
		}
		/// <inheritdoc />
		protected override void OnViewDisappeared()
		{
			base.OnViewDisappeared();

			this.WorkQueue.ActiveWorkCountChanged -= this.BackgroundworkQueue_TaskCountChanged;
		}

		/// <inheritdoc />
        public void Refresh()
        {
			// Runs through the checked helper because it is also raised from queue events, which
			// may come from any thread.
			TaskHelper.RunChecked(() =>
            {
				this.Tasks = this.WorkQueue.GetWork(true, false);
			});
		}

		/// <summary>
		/// Handles the <see cref="IWorkQueue.ActiveWorkCountChanged"/> event of the <see cref="IWorkQueue"/>.
		/// </summary>
		/// <param name="sender">The event sender, if any.</param>
		/// <param name="e">The event arguments, if any.</param>
		private void BackgroundworkQueue_TaskCountChanged(object sender, EventArgs e)
		{
			this.Refresh();
		}

		/// <summary>
		/// Gets the work queue.
		/// </summary>
		private IWorkQueue WorkQueue { get; }

		/// <summary>
		/// Gets the current tasks.
		/// </summary>
		public IReadOnlyList<IWork> Tasks
		{
			get => this._tasks;
			private set => this.Notifier.SetProperty(ref this._tasks, value);
		}
	}
}
