/*
 * Hosts an ActiveX control in a Windows Forms window and turns its COM events into ordinary .NET
 * events. AxHost creates the control from the class id passed to the base constructor. When AxHost
 * asks for an event sink, CreateSink connects a nested Sink to the control's IShockwaveFlashEvents
 * connection point, and each sink callback forwards to the matching event of the owning player.
 * LoadMovie reaches the control through late binding, so no generated interop wrapper is needed.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Destiny.Launcher
{
    /// <summary>
    /// ActiveX-контрол Shockwave Flash: загрузка ролика и его события.
    /// </summary>
    public sealed class FlashPlayer : AxHost
    {
        public event Action<int> ReadyStateChange;
        public event Action<int> Progress;
        public event Action<string, string> FSCommand;
        public event Action<string> FlashCall;

        private ConnectionPointCookie _cookie;

        public FlashPlayer() : base("d27cdb6e-ae6d-11cf-96b8-444553540000") { }

        public void LoadMovie(string path)
        {
            // IShockwaveFlash.LoadMovie(layer, url) — через IDispatch
            object ocx = GetOcx();
            // InvokeMember goes through IDispatch by name. The arguments are the layer (0) and
            // then the path. MainForm first calls this from OnShown, after the control has been
            // created.
            ocx.GetType().InvokeMember("LoadMovie", BindingFlags.InvokeMethod, null, ocx, new object[] { 0, path });
        }

        protected override void CreateSink()
        {
            // The cookie keeps the connection so DetachSink can undo it.
            _cookie = new ConnectionPointCookie(GetOcx(), new Sink(this), typeof(IShockwaveFlashEvents));
        }

        protected override void DetachSink()
        {
            // The null check covers DetachSink running when no sink was ever connected. Clearing
            // the field lets a later CreateSink connect afresh.
            if (_cookie != null) _cookie.Disconnect();
            _cookie = null;
        }

        [ClassInterface(ClassInterfaceType.None)]
        public sealed class Sink : IShockwaveFlashEvents
        {
            private readonly FlashPlayer _owner;
            public Sink(FlashPlayer owner) { _owner = owner; }

            public void OnReadyStateChange(int newState)
            {
                // Sink is nested in FlashPlayer, so it can read the owner's event field directly.
                // With no subscriber, the COM event is simply dropped.
                if (_owner.ReadyStateChange != null) _owner.ReadyStateChange(newState);
            }

            public void OnProgress(int percentDone)
            {
                if (_owner.Progress != null) _owner.Progress(percentDone);
            }

            public void FSCommand(string command, string args)
            {
                if (_owner.FSCommand != null) _owner.FSCommand(command, args);
            }

            public void FlashCall(string request)
            {
                if (_owner.FlashCall != null) _owner.FlashCall(request);
            }
        }
    }
}
