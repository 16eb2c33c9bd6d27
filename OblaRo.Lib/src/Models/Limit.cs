/*
 * Stores a time segment of a media record: start and stop times, a first and last page-line,
 * flags, and ids tying it to its parent records. Start and Stop expose the times as seconds for
 * the serialized fields, while StartTime and StopTime hold the TimeSpan values and also announce
 * Duration and TimeRange. The tuned flags live inside Flags, and changing a page-line that is
 * already set clears the matching tuned flag. The setters for the keys, flags, times and
 * page-lines mark the record dirty.
 */
using System;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Messaging;

namespace OblaRo.Models
{
	public class Limit : Record<Limit>, ILimit
	{
		private TimeSpan _startTime;
		private TimeSpan _stopTime;
		private int _firstPageLine;
		private int _lastPageLine;
		private int _highlighterId;
		private LimitFlags _flags;
		private int _autoId;
		private int _l3Id;
		private int _l2Id;

		public Limit(IDataContext dataContext)
			: base( dataContext )
		{
			// A new limit starts with a key taken from Record's phantom-key sequence rather than
			// zero.
			this.AutoId = Record.GetNextPhantomPrimaryKey();
		}

		/// <summary>
		/// A null isTuned leaves the StartTuned flag as it is; only an actual value overwrites it.
		/// </summary>
		public void SetBeginTime(TimeSpan beginTime, bool? isTuned = null)
		{
			this.StartTime = beginTime;
			if (isTuned != null)
				this.IsStartTuned = isTuned.Value;
		}

		public void SetEndTime(TimeSpan endTime, bool? isTuned = null)
		{
			this.StopTime = endTime;
			if (isTuned != null)
				this.IsStopTuned = isTuned.Value;
		}

		public override void CopyTo(Limit destination, bool doNotSetPrimaryKey, bool deepCopy)
		{
			if (destination == this)
				return;

			// Change registrations are redone only when keys are being copied and the two keys
			// actually differ.
			var changePrimaryKey = doNotSetPrimaryKey == false && destination.PrimaryKey != this.PrimaryKey;

			foreach (var field in ((ISerializable)this).DataFields)
			{
				// With doNotSetPrimaryKey, the destination keeps its own AutoId, L2Id and L3Id, so
				// only the segment data is copied.
				if (doNotSetPrimaryKey && (field.IsPrimaryKey || field.Name == nameof( Limit.L2Id ) || field.Name == nameof( Limit.L3Id )))
					continue;

				field.CopyValue( this, destination, deepCopy );
			}

			if (changePrimaryKey)
			{
				var messenger = this.DataMessenger;
				if (messenger != null)
				{
					// The destination now carries this limit's key, so its change registrations
					// are registered with the messenger afresh.
					var limitChanges = destination.GetChangeRegistrations( messenger );
					messenger.Register( limitChanges );
				}
			}
		}

		protected override void FillSerializableFields(IDataFields fields)
		{
			base.FillSerializableFields( fields );
			fields.ForType<Limit>()
				.Add<int>( "AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey )
				.Add<int>( "Flags", r => (int)r.Flags, (r, v) => r.Flags = (LimitFlags)v )
				.Add<int>( "L2Id", r => r.L2Id, (r, v) => r.L2Id = v )
				.Add<int>( "L3Id", r => r.L3Id, (r, v) => r.L3Id = v )
				.Add<double>( nameof( Limit.Start ), static r => r.Start, static (r, v) => r.Start = v )
				.Add<double>( nameof( Limit.Stop ), static r => r.Stop, static (r, v) => r.Stop = v )
				.Add<int>( "FirstPGLN", static r => r.FirstPgLn, static (r, v) => r.FirstPgLn = v )
				.Add<int>( "LastPGLN", static r => r.LastPgLn, static (r, v) => r.LastPgLn = v )
				.Add<int>( "HighlighterId", r => r.HighlighterId, (r, v) => r.HighlighterId = v )
				.Add<int>( "XMLId", r => r.SegmentBarcodeId, (r, v) => r.SegmentBarcodeId = v )
				.Add<double>( nameof( Limit.MaxLineTime ), static r => r.MaxLineTime, static (r, v) => r.MaxLineTime = v )
				;
		}

		public TimeSpan Duration
		{
			// This is negative when StopTime precedes StartTime, since nothing here enforces the
			// order.
			get { return (this.StopTime - this.StartTime); }
		}

		public TimeRange TimeRange
		{
			get { return new TimeRange( this.StartTime, this.StopTime ); }
		}

		public LimitFlags Flags
		{
			get { return _flags; }
			set { if (this.Notifier.SetProperty( ref _flags, value, out _, true )) { this.SetDirty(); OnPropertyChanged( nameof( Limit.Flags ) ); } }
		}

		public int AutoId
		{
			get { return _autoId; }
			set { if (this.Notifier.SetProperty( ref _autoId, value, out _, true )) { this.SetDirty(); OnPropertyChanged( nameof( Limit.AutoId ) ); } }
		}

		public int L2Id
		{
			get { return _l2Id; }
			set { if (this.Notifier.SetProperty( ref _l2Id, value, out _, true )) { this.SetDirty(); OnPropertyChanged( nameof( Limit.L2Id ) ); } }
		}

		public int L3Id
		{
			get { return _l3Id; }
			set { if (this.Notifier.SetProperty( ref _l3Id, value, out _, true )) { this.SetDirty(); OnPropertyChanged( nameof( Limit.L3Id ) ); } }
		}

		public double Start
		{
			// Seconds are held as a double, so 90.5 maps to 1 minute 30.5 seconds.
			get { return this.StartTime.TotalSeconds; }
			set { this.StartTime = TimeSpan.FromSeconds( value ); }
		}

		public TimeSpan StartTime
		{
			get { return _startTime; }
			set
			{
				if (this.Notifier.SetProperty( ref _startTime, value, out _, true ))
				{
					this.SetDirty();
					this.OnPropertyChanged( nameof( Limit.Duration ) );
					this.OnPropertyChanged( nameof( Limit.TimeRange ) );
					this.OnPropertyChanged( nameof( Limit.Start ) );
					this.OnPropertyChanged( nameof( Limit.StartTime ) );
				}
			}
		}

		public double Stop
		{
			get { return this.StopTime.TotalSeconds; }
			set { this.StopTime = TimeSpan.FromSeconds( value ); }
		}

		public TimeSpan StopTime
		{
			get { return _stopTime; }
			set
			{
				if (this.Notifier.SetProperty( ref _stopTime, value, out _, true ))
				{
					this.SetDirty();
					this.OnPropertyChanged( nameof( Limit.Duration ) );
					this.OnPropertyChanged( nameof( Limit.TimeRange ) );
					this.OnPropertyChanged( nameof( Limit.Stop ) );
					this.OnPropertyChanged( nameof( Limit.StopTime ) );
				}
			}
		}

		/// <summary>
		/// A raw page-line number, where 0 means that none is set.
		/// </summary>
		public int FirstPgLn
		{
			get { return _firstPageLine; }
			set
			{
				var oldValue = _firstPageLine;
				if (this.Notifier.SetProperty( ref _firstPageLine, value, out var _, true ))
				{
					// Changing a page-line that was already set clears StartTuned, while setting
					// it for the first time from 0 keeps the flag. For example, going from 0 to
					// 1205 keeps the flag, but going from 1205 to 1210 clears it.
					if ((oldValue != 0) && (oldValue != value))
						this.IsStartTuned = false;

					this.SetDirty();
					this.OnPropertyChanged( nameof( Limit.FirstPageLine ) );
					this.OnPropertyChanged( nameof( Limit.PageLineRange ) );
					this.OnPropertyChanged( nameof( Limit.FirstPgLn ) );
				}
			}
		}

		public int LastPgLn
		{
			get { return _lastPageLine; }
			set
			{
				var oldValue = _lastPageLine;
				if (this.Notifier.SetProperty( ref _lastPageLine, value, out var _, true ))
				{
					if ((oldValue != 0) && (oldValue != value))
						this.IsStopTuned = false;

					this.SetDirty();
					this.OnPropertyChanged( nameof( Limit.LastPageLine ) );
					this.OnPropertyChanged( nameof( Limit.PageLineRange ) );
					this.OnPropertyChanged( nameof( Limit.LastPgLn ) );
				}
			}
		}

		public PageLine FirstPageLine
		{
			get { return (this.FirstPgLn == 0) ? PageLine.Empty : new PageLine( this.FirstPgLn ); }
			set
			{
				this.FirstPgLn = value.PgLn;
			}
		}

		public PageLine LastPageLine
		{
			get { return (this.LastPgLn == 0) ? PageLine.Empty : new PageLine( this.LastPgLn ); }
			set
			{
				this.LastPgLn = value.PgLn;
			}
		}

		public PageLineRange PageLineRange
		{
			// The range is empty unless both ends are set, since 0 stands for no page-line.
			get { return ((this.FirstPgLn == 0) || (this.LastPgLn == 0)) ? PageLineRange.Empty : new PageLineRange( this.FirstPgLn, this.LastPgLn ); }
			set
			{
				// Both ends are written inside a notification suspension scope, the first end and
				// then the last.
				using (this.BeginNotifySuspensionScope())
				{
					this.FirstPgLn = value.BeginPgLn;
					this.LastPgLn = value.EndPgLn;
				}
			}
		}

		public int HighlighterId
		{
			get { return _highlighterId; }
			set { this.Notifier.SetProperty( ref _highlighterId, value ); }
		}

		/// <summary>
		/// An id of 0 or below means there is no highlighter.
		/// </summary>
		public bool HasHighlighter => this.HighlighterId > 0;

		public int SegmentBarcodeId { get; set; }

		public double MaxLineTime { get; set; }

		public bool IsStartTuned
		{
			get { return (this.Flags & LimitFlags.StartTuned) != 0; }
			set
			{
				if (value == this.IsStartTuned)
					return;

				// The change goes through the Flags setter, so the record is marked dirty and
				// Flags is announced before IsStartTuned.
				if (value)
				{
					this.Flags |= LimitFlags.StartTuned;
				}
				else
				{
					this.Flags &= ~LimitFlags.StartTuned;
				}

				this.OnPropertyChanged( nameof( IsStartTuned ) );
			}
		}

		public bool IsStopTuned
		{
			get { return (this.Flags & LimitFlags.StopTuned) != 0; }
			set
			{
				if (value == this.IsStopTuned)
					return;

				if (value)
				{
					this.Flags |= LimitFlags.StopTuned;
				}
				else
				{
					this.Flags &= ~LimitFlags.StopTuned;
				}

				this.OnPropertyChanged( nameof( IsStopTuned ) );
			}
		}

		/// <summary>
		/// The primary key is the AutoId, so setting either one changes both.
		/// </summary>
		public override int PrimaryKey
		{
			get { return this.AutoId; }
			set { this.AutoId = value; }
		}

		public bool HasPageLines
		{
			get { return (!this.FirstPageLine.IsEmpty && !this.LastPageLine.IsEmpty); }
		}
	}
}
