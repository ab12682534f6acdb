/*
 * Keeps a sorted list of saved states for a shared QRand generator so it can be moved to any
 * counter value by starting from the nearest saved state at or below that counter. Entries are
 * grouped into buckets of DELTA_TO_ADD_NEW_ENTRY counters, and each bucket keeps at most one
 * entry: the lowest counter reached in it so far. SyncQRandToCounter does the lookup, restores the
 * state and then records the new position. The entry for counter 0 is added at construction, so a
 * lower neighbour exists for any later lookup.
 */
using System;
using System.Collections.Generic;

namespace Zenlefen.Utilities
{
    public class QRandStateCache
    {
        private const int DELTA_TO_ADD_NEW_ENTRY = 100000;

        private class QRCacheEntry
        {
            public uint Counter;
            public ulong[] State;

            /// <summary>
            /// The state is copied into a new 4-element array, so later changes to the caller's
            /// array do not reach the cache; Array.CopyTo throws if the source has more than 4
            /// elements.
            /// </summary>
            public QRCacheEntry(uint counter, ulong[] state)
            {
                Counter = counter;
                State = new ulong[4];
                state.CopyTo(State, 0);
            }
            public override string ToString()
            {
                return Counter.ToString();
            }
        }

        QRand _RandomGenerator;
        List<QRCacheEntry> Cache;

        public QRand RandomGenerator
        {
            get
            {
                return _RandomGenerator;
            }
        }

        public QRandStateCache(QRand prototype_random_generator)
        {
            Cache = new List<QRCacheEntry>();
            // The prototype is reset before its state is read so that entry 0 holds the state for
            // counter 0; the same instance is then kept and changed by every sync.
            prototype_random_generator.ResetToInitialState();
            Cache.Add(new QRCacheEntry(0, prototype_random_generator.GetState()));
            _RandomGenerator = prototype_random_generator;
        }


        /// <summary>
        /// Binary search for the entry with the greatest counter not above the target. The answer
        /// is minpos, and pos ends on either minpos or maxpos. For counters [0,100,200] and target
        /// 150, pos ends at 2 (200 &gt; 150), so 1 is returned.
        /// </summary>
        private int FindNearestIndexForCounter(uint target_counter)
        {
            int minpos = 0;
            int maxpos = Cache.Count;
            int pos = 0;
            while (maxpos - minpos > 1)
            {
                pos = (minpos + maxpos) / 2;
                uint waypoint_counter = Cache[pos].Counter;
                if (waypoint_counter == target_counter) 
                    return pos;
                else if (waypoint_counter > target_counter)
                    maxpos = pos;
                else
                    minpos = pos;
            }
            
            if (target_counter < Cache[pos].Counter && pos != 0)
                return pos - 1;
            else
                return pos;
        }

        private void InsertIntoCache(QRCacheEntry entry)
        {
            int after_old_neighbor_idx = FindNearestIndexForCounter(entry.Counter);
            // Skips an equal counter and inserts after the lower neighbour, so the list stays
            // sorted without duplicates.
            if (Cache[after_old_neighbor_idx].Counter != entry.Counter)
                Cache.Insert(after_old_neighbor_idx + 1, entry);
        }

        public bool BadOrderDebug
        {
            get
            {
                for (int pos = 0; pos < Cache.Count - 1; pos ++)
                {
                    // The uint difference wraps, so 5 - 10 casts to -5 and shows entries out of
                    // order.
                    int diff = (int)(Cache[pos+1].Counter - Cache[pos].Counter);
                    if (diff < 0) 
                        return true;
                    // Two neighbouring entries in one bucket, for example 120000 and 150000, both
                    // give 1 here.
                    if (Cache[pos].Counter / DELTA_TO_ADD_NEW_ENTRY == Cache[pos + 1].Counter / DELTA_TO_ADD_NEW_ENTRY)
                        return true;
                }
                return false;
            }
        }

        public void SyncQRandToCounter(uint target_counter)
        {
            int nearest_index = FindNearestIndexForCounter(target_counter);
            uint nearest_counter = Cache[nearest_index].Counter;
            if (nearest_counter == target_counter)
            {
                _RandomGenerator.SetState(Cache[nearest_index].State, nearest_counter);
                return;
            }
            else if (target_counter < nearest_counter)
            {
                // If the found entry is above the target, it steps back one entry, which must be
                // at or below the target.
                nearest_index--;
                if (nearest_index < 0 || target_counter < Cache[nearest_index].Counter)
                    throw new InvalidProgramException("n should not be 0 or missed cache " + nearest_index);
                nearest_counter = Cache[nearest_index].Counter;
            }
            _RandomGenerator.SetState(Cache[nearest_index].State, nearest_counter);
            // The state read after this is cached as the state for target_counter.
            _RandomGenerator.Counter = target_counter;
            // and now update the Cache info
            uint target_k = target_counter / DELTA_TO_ADD_NEW_ENTRY;
            if (target_k != nearest_counter / DELTA_TO_ADD_NEW_ENTRY)
            {
                // For target 250000 from 120000 (buckets 2 and 1), if the next entry is in bucket
                // 2, it is only lowered to 250000 when it is higher. Otherwise a new entry is
                // inserted.
                if (nearest_index != (Cache.Count - 1) && target_k == Cache[nearest_index + 1].Counter / DELTA_TO_ADD_NEW_ENTRY)
                {
                    if (target_counter < Cache[nearest_index + 1].Counter)
                    {
                        Cache[nearest_index + 1].Counter = target_counter;
                        _RandomGenerator.GetState().CopyTo(Cache[nearest_index + 1].State, 0);
                    }
                    // else do nothing since we are overwriting a previous counter in the same chunk area actually
                }
                else
                    InsertIntoCache(new QRCacheEntry(target_counter, _RandomGenerator.GetState()));
            }
            else
            {
                if (target_counter < nearest_counter)
                {
                    Cache[nearest_index].Counter = target_counter;
                    _RandomGenerator.GetState().CopyTo(Cache[nearest_index].State, 0);
                }
                // else do nothing since we are overwriting a previous counter in the same chunk area actually
            }
        }
    }
}
