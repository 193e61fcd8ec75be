namespace TelviVia.Escalations.BlacksiteRetrieval
{
    internal readonly struct BlacksiteSoldierLodFrame
    {
        internal readonly bool AnimatorWrites;
        internal readonly bool Snap;
        internal readonly bool AimPose;
        internal readonly bool HelmetPose;
        internal readonly bool Equipment;
        internal readonly bool HostAuthorityTick;

        internal BlacksiteSoldierLodFrame(bool animatorWrites, bool snap, bool aimPose, bool helmetPose,
            bool equipment, bool hostAuthorityTick)
        {
            AnimatorWrites = animatorWrites;
            Snap = snap;
            AimPose = aimPose;
            HelmetPose = helmetPose;
            Equipment = equipment;
            HostAuthorityTick = hostAuthorityTick;
        }
    }

    internal static class BlacksiteSoldierLodPolicy
    {
        internal const float NearEnter = 18f;
        internal const float NearLeave = 22f;
        internal const float FarEnter = 60f;
        internal const float FarLeave = 52f;
        // Outside the near band, a soldier unseen for this long drops to Far.
        internal const float UnseenFarSeconds = 0.5f;
        internal const int MidInterval = 2;
        internal const int MidHelmetInterval = 8;
        internal const int FarHelmetInterval = 30;
        internal const int FarEquipmentInterval = 10;
        internal const int FarVisibleInterval = 6;
        internal const float FarAudibleMetres = 40f;

        // The transition decision, kept apart from the renderer so it can be driven
        // without an Animator. Updates the state and returns the tier it settled on.
        internal static BlacksiteSoldierLodTier Step(ref BlacksiteSoldierLodState s,
            float distance, bool visible, float time, int frame)
        {
            bool first = !s.Initialised;
            BlacksiteSoldierLodTier previous = s.Tier;
            // The near band has hysteresis: enter at 18 m, leave only past 22 m, so a soldier at
            // 20 m does not flicker.
            bool inNear = distance <= (!first && previous == BlacksiteSoldierLodTier.Near ? NearLeave : NearEnter);
            BlacksiteSoldierLodTier tier;
            if (inNear)
            {
                s.UnseenSince = -1f;
                tier = BlacksiteSoldierLodTier.Near;
            }
            else
            {
                if (visible)
                {
                    s.UnseenSince = -1f;
                }
                else if (first || s.UnseenSince < 0f)
                {
                    s.UnseenSince = time;
                }

                bool unseenLongEnough = !visible && time - s.UnseenSince >= UnseenFarSeconds;
                // Far has hysteresis: enter past 60 m, come back to Mid only within 52 m, unless
                // unseen for long enough.
                bool inMid = distance <= (!first && previous == BlacksiteSoldierLodTier.Far
                    ? FarLeave
                    : FarEnter) && !unseenLongEnough;
                tier = inMid ? BlacksiteSoldierLodTier.Mid : BlacksiteSoldierLodTier.Far;
            }
            s.Visible = visible;
            s.Distance = distance;
            if (first || tier != previous)
            {
                // The first step counts as coming up from Far, so the first budgeted frame is
                // Entry and snaps.
                s.PreviousTier = first ? BlacksiteSoldierLodTier.Far : previous;
                s.Tier = tier;
                s.LastChangeFrame = frame;
                s.Initialised = true;
            }
            return tier;
        }
        internal static readonly BlacksiteSoldierLodFrame Full =
            new BlacksiteSoldierLodFrame(true, false, true, true, true, true);
        private static readonly BlacksiteSoldierLodFrame Entry =
            new BlacksiteSoldierLodFrame(true, true, true, true, true, true);

        // The frame a tier changes is Full, or Entry (snapped) when coming up from Far,
        // so a soldier popping into view is never mid-blend. After it, Mid works every
        // second frame and Far every sixth while seen or within earshot, with helmet
        // and equipment on their own slower intervals.
        internal static BlacksiteSoldierLodFrame Budget(in BlacksiteSoldierLodState s, int frame, int phase)
        {
            if (!s.Initialised) return Entry;
            if (frame == s.LastChangeFrame) return s.PreviousTier == BlacksiteSoldierLodTier.Far ? Entry : Full;
            // The phase staggers soldiers so the same tier does not all work on the same frame.
            int clock = frame + phase;
            switch (s.Tier)
            {
                case BlacksiteSoldierLodTier.Near:
                    return Full;
                case BlacksiteSoldierLodTier.Mid:
                    bool o = clock % MidInterval == 0;
                    return new BlacksiteSoldierLodFrame(o, false, o, clock % MidHelmetInterval == 0, o, true);
                default:
                    // A Far soldier that is unseen and beyond 40 m gets no animator or aim work at
                    // all, only helmet and equipment cadences.
                    bool visible = (s.Visible || s.Distance <= FarAudibleMetres) && clock % FarVisibleInterval == 0;
                    return new BlacksiteSoldierLodFrame(visible, false, visible,
                        clock % FarHelmetInterval == 0, clock % FarEquipmentInterval == 0, true);
            }
        }

        // The server keeps animator writes, aim pose and equipment every frame; the
        // helmet cadence and the host tick pass through.
        internal static BlacksiteSoldierLodFrame ForServerAuthority(in BlacksiteSoldierLodFrame frame)
        {
            return new BlacksiteSoldierLodFrame(true, false, true, frame.HelmetPose, true, frame.HostAuthorityTick);
        }
    }
}
