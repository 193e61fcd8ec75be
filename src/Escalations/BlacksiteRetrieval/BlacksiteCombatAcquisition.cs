/*
 * Times how long one selected target has been seen. Select swaps the target and clears timing.
 * Observe takes each visibility sample and returns true when the timer starts or restarts.
 * IsComplete reports when sight has lasted the required seconds.
 */
namespace TelviVia.Escalations.BlacksiteRetrieval {
    internal sealed class BlacksiteCombatAcquisition {
        private float _beganAt=float.NegativeInfinity, _lostSightAt=float.NegativeInfinity;
        private float _requiredSeconds;
        internal object Target { get; private set; }

        internal bool Select(object target) {
            if(Target==target)return false;
            Clear();
            Target=target;
            return true;
        }

        internal bool Observe(float now,bool visible,float requiredSeconds,float graceSeconds) {
            if(Target==null)return false;
            if(!visible) { if(float.IsNegativeInfinity(_lostSightAt))_lostSightAt=now; return false; }
            // A gap in sight within the grace keeps the old start. With sight lost at 2.0 and a
            // grace of 0.5, seeing the target at 2.3 continues the timer, while seeing it at 2.6
            // restarts it.
            bool reset=!float.IsNegativeInfinity(_lostSightAt)&&now-_lostSightAt>graceSeconds;
            _lostSightAt=float.NegativeInfinity;
            if(!float.IsNegativeInfinity(_beganAt)&&!reset)return false;
            _beganAt=now;
            _requiredSeconds=System.Math.Max(0f,requiredSeconds);
            return true;
        }

        internal bool IsComplete(float now) {
            return Target!=null&&!float.IsNegativeInfinity(_beganAt)&&float.IsNegativeInfinity(_lostSightAt)&&now-_beganAt>=_requiredSeconds;
        }

        internal void Clear() {
            Target=null;
            _beganAt=_lostSightAt=float.NegativeInfinity;
            _requiredSeconds=0f;
        }
    }
}
