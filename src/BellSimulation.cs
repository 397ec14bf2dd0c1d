using System;
using Vintagestory.API.MathTools;

namespace SoundOfConfession
{
    /// <summary>
    /// The swing of one bell. Powered, the swing grows steadily to maxAngle over rampUpTime
    /// seconds; unpowered, it dies away over rampDownTime seconds and the bell stands still again.
    /// The clapper hangs from the same axis and lags behind the bell, meeting its side at each end
    /// of the swing: that is a strike, first where bellAngle is below 0, then above.
    /// </summary>
    public class BellSimulation
    {
        // Seconds for one swing there and back, so the bell strikes twice per period.
        private const float period = 2f;
        // A strike lasts this long about each end of the swing, so a listener polling every
        // 100 ms sees each strike once.
        private const float strikeTime = 0.1f;
        // How far, in radians of the swing's phase, the clapper lags in mid-swing.
        private const float clapperLag = 0.3f;

        public bool isStandingStill = true;
        public float bellAngle;
        public float clapperAngle;
        public float scale;

        private Action onChanged;
        private float maxAngle;
        private float rampUpTime;
        private float rampDownTime;
        private float minStrikingPower;
        private bool powered;
        // Share of maxAngle that the bell swings to now, from 0 to 1.
        private float power;
        private float time;

        public BellSimulation(Action onChanged, float bellScaleFactor, float maxAngle, float rampUpTime, float rampDownTime, float minStrikingPower)
        {
            this.onChanged = onChanged;
            scale = bellScaleFactor;
            // maxAngle is in degrees; the angles handed out are radians.
            this.maxAngle = maxAngle * GameMath.PI / 180;
            this.rampUpTime = rampUpTime;
            this.rampDownTime = rampDownTime;
            this.minStrikingPower = minStrikingPower;
        }

        public void SetPoweredState(bool powered)
        {
            this.powered = powered;
            if (powered && isStandingStill)
            {
                isStandingStill = false;
                time = 0;
                onChanged();
            }
        }

        public void IncrementSimulationTime(float dt)
        {
            if (isStandingStill)
            {
                return;
            }

            power = powered ? Math.Min(1, power + dt / rampUpTime) : Math.Max(0, power - dt / rampDownTime);
            time += dt;

            if (power == 0 && !powered)
            {
                isStandingStill = true;
                bellAngle = 0;
                clapperAngle = 0;
                onChanged();
                return;
            }

            float phase = 2 * GameMath.PI * time / period;
            bellAngle = -power * maxAngle * MathF.Sin(phase);
            // The lag shrinks to nothing at the ends of the swing, where the clapper meets the bell.
            clapperAngle = -power * maxAngle * MathF.Sin(phase - clapperLag * MathF.Cos(phase));
        }

        public bool IsStriking()
        {
            // The swing ends a quarter and three quarters into each period.
            float halfPeriod = period / 2;
            float sinceEnd = ((time - period / 4 + strikeTime / 2) % halfPeriod + halfPeriod) % halfPeriod;
            return !isStandingStill && power >= minStrikingPower && sinceEnd < strikeTime;
        }
    }
}
