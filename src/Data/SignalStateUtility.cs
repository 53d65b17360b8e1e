using System.Collections.Generic;
using System.Linq;
using Elrelio.Client.Data.Shared;

namespace Elrelio.Client.Data
{
    public static class SignalStateUtility
    {
        /// <summary>
        /// 1 is Green, 2 Amber, 3 and above Red. Zero, negative and other values give None.
        /// </summary>
        public static SignalState GetSignalState(this int warningLevel)
        {
            return warningLevel switch
            {
                1 => SignalState.Green,
                2 => SignalState.Amber,
                >=3 => SignalState.Red,
                _ => SignalState.None
            };
        }

        public static SignalState GetSignalState(this IEnumerable<TinyUserConfidence> conf)
        {
            // this returns Loading when the dev likely forgot to handle null
            if (conf is null) return SignalState.Loading;
            
            // if somehow it's 0, no need to compute (for max) later
            if (conf.Count() == 0) return SignalState.None;

            // a user's status is determined by the max warning level among their signals,
            // which is turned into the corresponding signal state
            List<TinyUserConfidence> inAttendance = conf.Where(c => c.InAttendance).ToList();
            
            // don't filter, if there's no one specifically in attendance, ignore it
            var list = inAttendance.Count > 0 ? inAttendance : conf;
            
            // The list is non-empty here, so the -1 default cannot apply; if it did, it would map
            // to None. conf may be enumerated up to three times.
            return GetSignalState(list.Select(c => c.WarningLevel).DefaultIfEmpty(-1).Max());
        }

        /// <summary>
        /// Returns the state with the highest underlying enum value, so severity follows the enum's
        /// numeric order. An empty array makes Max throw.
        /// </summary>
        public static SignalState MergeSignalStates(params SignalState[] states)
        {
            return (SignalState)states.Cast<int>().Max();
        }

        /// <summary>
        /// Inverse of GetUserFlags: 1 is Green, 2 Red, and anything else, including null, is None.
        /// </summary>
        public static SignalState GetOverriddenState(long? userFlags)
        {
            return userFlags switch
            {
                1 => SignalState.Green,
                2 => SignalState.Red,
                _ => SignalState.None
            };
        }

        public static int GetUserFlags(this SignalState overriddenState)
        {
            return overriddenState switch
            {
                SignalState.Green => 1,
                SignalState.Red => 2,
                _ => 0
            };
        }

        /// <summary>
        /// Only states whose enum value is above zero count as having data.
        /// </summary>
        public static bool HasData(this SignalState state)
        {
            return (int)state > 0;
        }
        
        public static bool IsUrgent(this SignalState state)
        {
            return state is SignalState.Red or SignalState.Purple;
        }
    }
}
