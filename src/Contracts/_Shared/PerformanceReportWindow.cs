namespace TelviVia.Contracts._Shared
{
    // The report window's two separately-owned facts - 'the window is open' and 'the built
    // assembly is alive' - and the handoff of the assembly between the page and the window.
    // The assembly type is a parameter.
    internal sealed class PerformanceReportWindow<TAssembly>
        where TAssembly : class
    {
        private readonly PerformanceReportSpriteWarmup _warmup;

        internal PerformanceReportWindow(PerformanceReportSpriteWarmup warmup)
        {
            _warmup = warmup;
        }

        // True exactly while the warmup session is open.
        internal bool IsOpen { get; private set; }
        internal TAssembly Assembly { get; private set; }

        // Open returns false when already open (the warmup session is never begun twice);
        // Close only ends a session that is open.
        // "Active" is the OR of the two facts: open, or built and alive.
        internal bool IsActive { get { return IsOpen || Assembly != null; } }

        /// <summary>
        /// Opening twice would begin a second warmup session, so a repeated Open is refused and
        /// reported as false.
        /// </summary>
        internal bool Open()
        {
            if (IsOpen) return false;
            IsOpen = true;
            _warmup.BeginReportWindow();
            return true;
        }

        internal void Close()
        {
            // Without this guard, a Close with no open session would end a warmup session that
            // never began.
            if (!IsOpen) return;
            IsOpen = false;
            _warmup.EndReportWindow();
        }

        // Page -> window: the page hands the assembly over to be kept.
        internal void Hold(TAssembly assembly) => Assembly = assembly;

        // Window -> page: if the window holds an assembly, hand it back (returning it);
        // otherwise return null for the page to create its own.
        internal TAssembly Release()
        {
            // Clearing the field makes the hand-back one-shot: a second Release returns null until
            // Hold is called again.
            TAssembly assembly = Assembly;
            Assembly = null;
            return assembly;
        }

        // Close the window AND give the assembly back to the page.
        internal TAssembly Abandon()
        {
            // Release comes before Close, and Close only changes IsOpen, so the assembly is handed
            // back whether or not the window was open.
            TAssembly assembly = Release();
            Close();
            return assembly;
        }
    }
}
