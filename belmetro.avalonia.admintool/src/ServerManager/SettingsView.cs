/*
 * Avalonia settings control that works against a SettingsStore, which falls back to a local store,
 * and listens for that store's change notifications from construction on.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace belmetro.avalonia.admintool.ServerManager
{
    public partial class SettingsView : UserControl
    {
        private readonly SettingsStore _store;
        private bool _loading;
        private Guid? _wantedShareId;
        private Guid? _wantedGroupShareId;
        private int _pathCheck;
        private const string CustomTunnel = "Custom: any host and port";

        public SettingsView() : this(new LocalSettingsStore()) { }

        // The latest picture request, kept against the image control it belongs to.
        private readonly Dictionary<Image, int> _pictureRequests = new Dictionary<Image, int>();

        public SettingsView(SettingsStore store)
        {
            // A null store is replaced by a new LocalSettingsStore, so _store is never null after
            // construction.
            _store = store ?? new LocalSettingsStore();
            InitializeComponent();
            // Subscribing after InitializeComponent wires StoreChanged only once the control's
            // components are built.
            _store.Changed += StoreChanged;
        }

        public event Action<string>? Problem;
    }
}
