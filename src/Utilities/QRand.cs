using System;

namespace Zenlefen.Utilities
{
    /// <summary>
    /// A seeded xoshiro256** random generator whose position in its stream can be saved and restored.
    /// Counter is the number of draws since the initial state; each draw advances it by one.
    /// </summary>
    public class QRand : Random
    {
        private readonly ulong[] InitialState = new ulong[4];
        private readonly ulong[] State = new ulong[4];
        private uint _Counter;

        public QRand(ulong seed)
        {
            // splitmix64 spreads the seed over the four state words
            for (int i = 0; i < 4; i++)
            {
                ulong z = (seed += 0x9E3779B97F4A7C15UL);
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                InitialState[i] = z ^ (z >> 31);
            }
            ResetToInitialState();
        }

        public void ResetToInitialState()
        {
            SetState(InitialState, 0);
        }

        public ulong[] GetState()
        {
            return (ulong[])State.Clone();
        }

        public void SetState(ulong[] state, uint counter)
        {
            state.CopyTo(State, 0);
            _Counter = counter;
        }

        /// <summary>
        /// The number of draws since the initial state; setting it moves the generator to that draw.
        /// </summary>
        public uint Counter
        {
            get { return _Counter; }
            set
            {
                if (value < _Counter)
                    ResetToInitialState();
                while (_Counter < value)
                    NextULong();
            }
        }

        private ulong NextULong()
        {
            ulong result = RotateLeft(State[1] * 5, 7) * 9;
            ulong t = State[1] << 17;
            State[2] ^= State[0];
            State[3] ^= State[1];
            State[1] ^= State[2];
            State[0] ^= State[3];
            State[2] ^= t;
            State[3] = RotateLeft(State[3], 45);
            _Counter++;
            return result;
        }

        private static ulong RotateLeft(ulong x, int k)
        {
            return (x << k) | (x >> (64 - k));
        }

        // NextDouble and Next(maxValue) draw through Sample
        protected override double Sample()
        {
            return (NextULong() >> 11) * (1.0 / (1UL << 53));
        }

        public override int Next()
        {
            return (int)(Sample() * int.MaxValue);
        }
    }
}
