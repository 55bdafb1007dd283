/*
 * Collects a set of distinct float hardware values, keeps two independently settable floats beside
 * them, and tests a reading against the set by exact equality, so 1.5f matches only a stored 1.5f.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.PerfTune.DeviceData
{
    public class IccSettingsInitData
    {
        private HashSet<float> possibleHwValues = new HashSet<float>();

        public IccSettingsInitData()
        {
        }

        public void LoadPossibleHwValue(float hwVal)
        {
            possibleHwValues.Add(hwVal);
        }

        public IEnumerable<float> HardwareValues {
            get {
                return possibleHwValues.AsEnumerable();
            }
        }

        public float Value { get; set; }

        public float WriteValue { get; set; }

        public bool MatchesHwValue(float hwVal)
        {
            return possibleHwValues.Contains(hwVal);
        }
    }
}
