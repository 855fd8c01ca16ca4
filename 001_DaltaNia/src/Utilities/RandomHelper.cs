/*
 * Returns true with the given percent chance: 30 gives true when NextDouble is below 0.3, 100
 * always, 0 never.
 */
using System;
using System.Linq;

namespace DaltaNia.Utilities
{
    static class RandomHelper
    {
        /// <param name="truePercentage">true的百分比，值范围1-100</param>
        public static bool NextBool(this Random r, int truePercentage = 50)
        {
            //e.g. Random.NextDouble() returns a double number from [0-1)
            return r.NextDouble() < truePercentage / 100.0;
        }
    }
}
