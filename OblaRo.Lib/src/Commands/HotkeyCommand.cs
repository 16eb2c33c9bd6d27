/*
 * Two parallel base classes, one generic and one non-generic, give commands a current hotkey and a
 * default hotkey. Both are created in the constructor and are kept non-null by their setters. Each
 * class also has a read-only flag and a priority, and IsHotkeyOverridden compares the current
 * hotkey with the default. The extension methods are the way to change the hotkeys. TrySetHotkey
 * parses a string and returns false instead of throwing. SetHotkey throws when the command is
 * read-only.
 */
using OblaRo.Services;
using OblaRo.Threading;
using JetBrains.Annotations;
using System;

namespace OblaRo.Commands
{
    public abstract class HotkeyCommand<TParameter> : Command<TParameter>, IHotkeyCommand<TParameter> where TParameter : class
    {
        private IHotkey _defaultHotkey;
        private IHotkey _hotkey;
        private bool _isHotkeyReadOnly;

        protected HotkeyCommand(ICommandContext commandContext) : base(commandContext)
        {
            // Both hotkeys start as parameterless CreateHotkey results, so neither is ever null.
            Hotkey = CommandContext.CommandManager.CreateHotkey();
            DefaultHotkey = CommandContext.CommandManager.CreateHotkey();
        }

        [NotNull]
        public IHotkey DefaultHotkey
        {
            get { return _defaultHotkey; }
            set { Notifier.SetPropertyNotNull(ref _defaultHotkey, value); }
        }

        [NotNull]
        public IHotkey Hotkey
        {
            get { return _hotkey; }
            set { Notifier.SetPropertyNotNull(ref _hotkey, value); }
        }

        /// <summary>
        /// True when the current hotkey is not equivalent to the default one.
        /// </summary>
        public bool IsHotkeyOverridden => !DefaultHotkey.IsEquivalent(Hotkey);

        public bool IsHotkeyReadOnly
        {
            get { return _isHotkeyReadOnly; }
            set { Notifier.SetProperty(ref _isHotkeyReadOnly, value); }
        }

        public int Priority { get; set; }
    }

    /// <summary>
    /// Non-generic twin of the class above with identical members; changes to one should be
    /// mirrored in the other.
    /// </summary>
    public abstract class HotkeyCommand : Command, IHotkeyCommand
    {
        private IHotkey _defaultHotkey;
        private IHotkey _hotkey;
        private bool _isHotkeyReadOnly;

        protected HotkeyCommand(ICommandContext commandContext) : base(commandContext)
        {
            Hotkey = CommandContext.CommandManager.CreateHotkey();
            DefaultHotkey = CommandContext.CommandManager.CreateHotkey();
        }

        [NotNull]
        public IHotkey DefaultHotkey
        {
            get { return _defaultHotkey; }
            set { Notifier.SetPropertyNotNull(ref _defaultHotkey, value); }
        }

        [NotNull]
        public IHotkey Hotkey
        {
            get { return _hotkey; }
            set { Notifier.SetPropertyNotNull(ref _hotkey, value); }
        }

        public bool IsHotkeyOverridden => !DefaultHotkey.IsEquivalent(Hotkey);

        public bool IsHotkeyReadOnly
        {
            get { return _isHotkeyReadOnly; }
            set { Notifier.SetProperty(ref _isHotkeyReadOnly, value); }
        }

        public int Priority { get; set; }
    }
}

namespace OblaRo.Commands
{
    public static class HotkeyExtensions
    {
        public static bool TrySetHotkey(this IHotkeyCommand c, string hotkey, bool isDefault)
        {
            try
            {
                // Checked inside the try, so a read-only command yields false rather than the
                // InvalidOperationException that SetHotkey would throw.
                if (c.IsHotkeyReadOnly)
                {
                    return false;
                }

                // An ArgumentException from parsing or setting returns false; any other exception
                // propagates.
                var h = c.CommandContext.CommandManager.CreateHotkey(hotkey);
                c.SetHotkey(h, isDefault);
                return true;
            }
            catch (ArgumentException)
            {
                // the only expected exception is if the hotkey passed is invalid
            }

            return false;
        }

        public static void SetHotkey(this IHotkeyCommand c, IHotkey hotkey, bool isDefault)
        {
            if (c.IsHotkeyReadOnly)
            {
                throw new InvalidOperationException();
            }

            // A null hotkey is replaced with a parameterless CreateHotkey result.
            if (hotkey == null)
            {
                hotkey = c.CommandContext.CommandManager.CreateHotkey();
            }

            // With isDefault, both the default and the current hotkey are set; otherwise only the
            // current one changes. Each receives its own Clone(false) result rather than the
            // passed instance.
            if (isDefault)
            {
                c.DefaultHotkey = hotkey.Clone(false);
            }

            c.Hotkey = hotkey.Clone(false);
        }
    }
}
