using System.Collections.Generic;

namespace PelteTix.UI
{
    /// <summary>
    /// Latch that decides when a bad-geometry error string is announced.
    /// Without this latch, the same message would be repeated on every
    /// redraw while a grain stays invalid.
    ///
    /// Per-grain semantics:
    ///  - <see cref="ShouldAnnounce"/> returns true exactly once per bad-grain
    ///    transition into the set; further calls with the same index while it
    ///    remains in the set return false.
    ///  - <see cref="Valid"/> removes an index from the set so the next bad
    ///    transition for that grain is announced again.
    ///  - <see cref="Reset"/> clears the set wholesale so a new grain
    ///    selection starts clean.
    /// </summary>
    internal sealed class GeometryErrorLatch
    {
        private readonly HashSet<int> mAnnounced = new HashSet<int>();

        public bool ShouldAnnounce(int grainIndex)
        {
            // Add returns false when the index is already present, so only the first call after
            // construction, Valid or Reset yields true.
            return mAnnounced.Add(grainIndex);
        }

        public void Valid(int grainIndex)
        {
            // Removing an index that is not in the set does nothing, so calling this on every
            // valid redraw is harmless.
            mAnnounced.Remove(grainIndex);
        }

        public void Reset()
        {
            mAnnounced.Clear();
        }
    }
}
