/*
 * Maps an integer grain type id to the prompt shown beside each input field, with one method per
 * field slot. Each method returns a fixed string for the ids it lists and a generic label for any
 * other id, so unknown types still get a prompt.
 */
namespace PelteTix.UI
{
    // Grain type id -> user-facing field label, keyed off the Type discriminator so a
    // grain-type change just repopulates the fields with the right prompts.
    internal static class GrainFieldLabels
    {
        /// <summary>
        /// Type 2 gets "Edge offset", the same text Offset gives types 3, 5 and 6.
        /// </summary>
        public static string Core(int type)
        {
            switch (type)
            {
                case 12: return "Fwd core dia";
                case 10: return "Base core dia";
                case 4: return "Maj point width";
                case 2: return "Edge offset";
                case 0: return "Core";
                default: return "Core dia";
            }
        }

        /// <summary>
        /// Types 7 and 12 fall through to one shared label.
        /// </summary>
        public static string Offset(int type)
        {
            switch (type)
            {
                case 7:
                case 12: return "Fin thickness";
                case 4: return "Min point width";
                case 13: return "Axis offset";
                case 10: return "Core length";
                case 3:
                case 5:
                case 6: return "Edge offset";
                default: return "Offset";
            }
        }

        /// <summary>
        /// Type 12's case returns the same text as the default, so only 10 and 7 change this label.
        /// </summary>
        public static string FinLength(int type)
        {
            switch (type)
            {
                case 12: return "Fin length";
                case 10: return "Tip core dia";
                case 7: return "Fin width";
                default: return "Fin length";
            }
        }

        public static string Points(int type)
        {
            switch (type)
            {
                case 7:
                case 12: return "# fins";
                case 0: return "Pts";
                default: return "Star points";
            }
        }

        // Second core-diameter slot used by aft-channel grains; its meaning flips per type.
        public static string CoreAft(int type)
        {
            // Compared against a named constant rather than a literal, and tested before the type
            // 0 branch.
            if (type == PelteTix.Core.GrainType.TaperedCore)
                return "Tip core dia";
            if (type == 0)
                return "Core aft";
            return "Aft core dia";
        }

        /// <summary>
        /// The type argument is ignored, so every grain type gets this label; type 10 shows the
        /// same text in the Offset slot.
        /// </summary>
        public static string CoreLen(int type)
        {
            return "Core length";
        }

        public static string FinWFwd(int type)
        {
            return "Fwd fin width";
        }

        public static string FinWAft(int type)
        {
            return "Aft fin width";
        }
    }
}
