/*
 * Decides whether two free-text body-location descriptions name areas that are far apart. It turns
 * each text into a numeric position made of a region number and a body-part number. Each text is
 * upper-cased and tested for substrings from nine keyword lists in a fixed order, and a later
 * matching list overwrites an earlier position. A limb text without a side marker gets a second
 * position so that it covers both sides. Every position pairing that exists for both texts is
 * compared, and the texts count as different only when each pairing differs by more than one on
 * region or on body part; a text matching no list makes the result false.
 */
namespace Meltavex.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Holds only static lists and one static method, so no state carries over between calls.
    /// </summary>
    public class BodyLocationHelper
    {
        /// <summary>
        /// A match here gives region 3, body part 0; Head is tested first, so a text that also
        /// matches a later list takes that list's position.
        /// </summary>
        private static readonly List<string> Head = new List<string>()
        {
            Strings.BodyLocationHelper__Head_MANDIBLE,
            Strings.BodyLocationHelper__Head_MASTOIDS,
            Strings.BodyLocationHelper__Head_FACIAL,
            Strings.BodyLocationHelper__Head_NASAL,
            Strings.BodyLocationHelper__Head_ORBITS,
            Strings.BodyLocationHelper__Head_SINUSES,
            Strings.BodyLocationHelper__Head_PARANASAL,
            Strings.BodyLocationHelper__Head_SKULL,
            Strings.BodyLocationHelper__Head_TM_JOINT,
            Strings.BodyLocationHelper__Head_NECK,
            Strings.BodyLocationHelper__Head_SELLA,
            Strings.BodyLocationHelper__Head_HEAD,
            Strings.BodyLocationHelper__Head_BRAIN,
            Strings.BodyLocationHelper__Head_MAXIFACIAL,
            Strings.BodyLocationHelper__Head_OFN,
            Strings.BodyLocationHelper__Head_EYES,
            Strings.BodyLocationHelper__Head_ORTHO_PANTOGRAM,
            Strings.BodyLocationHelper__Head_VENOUS_BILAT,
            Strings.BodyLocationHelper__Head_CAROTID_DUPLEX
        };

        /// <summary>
        /// Region 3, body part 1; a text that matches this list and also MidTorso or LowerTorso
        /// ends with the later list's position.
        /// </summary>
        private static readonly List<string> UpperTorso = new List<string>()
        {
            Strings.BodyLocationHelper__UpperTorso_CHEST,
            Strings.BodyLocationHelper__UpperTorso_NECK,
            Strings.BodyLocationHelper__UpperTorso_CAROTID_DUPLEX,
            Strings.BodyLocationHelper__UpperTorso_RIBS,
            Strings.BodyLocationHelper__UpperTorso_STERNUM,
            Strings.BodyLocationHelper__UpperTorso_CERVICAL,
            Strings.BodyLocationHelper__UpperTorso_C_SPINE,
            Strings.BodyLocationHelper__UpperTorso__C_SPINE,
            Strings.BodyLocationHelper__UpperTorso_CXR,
            Strings.BodyLocationHelper__UpperTorso_SPINE,
            Strings.BodyLocationHelper__UpperTorso_CLAVICLE,
            Strings.BodyLocationHelper__UpperTorso_BREAST,
            Strings.BodyLocationHelper__UpperTorso_MAMMO
        };

        /// <summary>
        /// Region 3, body part 2, the same body-part number the arm lists use, so a mid-torso text
        /// and an arm text differ only by region.
        /// </summary>
        private static readonly List<string> MidTorso = new List<string>()
        {
            Strings.BodyLocationHelper__MidTorso_T_SPINE,
            Strings.BodyLocationHelper__MidTorso__T_SPINE,
            Strings.BodyLocationHelper__MidTorso_THORACIC,
            Strings.BodyLocationHelper__MidTorso_THORAX,
            Strings.BodyLocationHelper__MidTorso_ABDOMEN,
            Strings.BodyLocationHelper__MidTorso_ABD,
            Strings.BodyLocationHelper__MidTorso_STERNUM,
            Strings.BodyLocationHelper__MidTorso_AOR,
            Strings.BodyLocationHelper__MidTorso_AORTA,
            Strings.BodyLocationHelper__MidTorso_MRAABD,
            Strings.BodyLocationHelper__MidTorso_RENAL,
            Strings.BodyLocationHelper__MidTorso_GALLBLADDER
        };

        /// <summary>
        /// Region 3, body part 3, one step below MidTorso and one above UpperLeg's body part 4.
        /// </summary>
        private static readonly List<string> LowerTorso = new List<string>()
        {
            Strings.BodyLocationHelper__LowerTorso_LS_SPINE,
            Strings.BodyLocationHelper__LowerTorso_LUMBAR,
            Strings.BodyLocationHelper__LowerTorso_PELVIS,
            Strings.BodyLocationHelper__LowerTorso_HIP,
            Strings.BodyLocationHelper__LowerTorso_SACRUM,
            Strings.BodyLocationHelper__LowerTorso_COCCYX,
            Strings.BodyLocationHelper__LowerTorso_SACROILIAC_JOINT,
            Strings.BodyLocationHelper__LowerTorso__OB_,
            Strings.BodyLocationHelper__LowerTorso_FETAL
        };

        /// <summary>
        /// Sets both numbers to 20, far from every other list, so a full-body text compared with
        /// any other located text differs by more than one, while two full-body texts differ by
        /// zero.
        /// </summary>
        private static readonly List<string> FullBody = new List<string>()
        {
            Strings.BodyLocationHelper__FullBody_TOTAL_BODY,
            Strings.BodyLocationHelper__FullBody_FULL_BODY,
            Strings.BodyLocationHelper__FullBody_PET_Tumor
        };

        /// <summary>
        /// Body part 2, with region 1 when the right marker is present, 5 with the left marker, and
        /// both 1 and 5 when neither marker is present.
        /// </summary>
        private static readonly List<string> UpperArmShoulder = new List<string>()
        {
            Strings.BodyLocationHelper__UpperArmShoulder_SCAPULA,
            Strings.BodyLocationHelper__UpperArmShoulder_SHOULDER,
            Strings.BodyLocationHelper__UpperArmShoulder_HUMERUS,
            Strings.BodyLocationHelper__UpperArmShoulder_ELBOW,
            Strings.BodyLocationHelper__UpperArmShoulder_FOREARM,
            Strings.BodyLocationHelper__UpperArmShoulder_UPPER_EXTREMITY,
            Strings.BodyLocationHelper__UpperArmShoulder_UPPER_EXT,
            Strings.BodyLocationHelper__UpperArmShoulder__U_EXT
        };

        /// <summary>
        /// Body part 2, with region 0 for right, 6 for left, or both with no side, which places
        /// these one region further out than UpperArmShoulder.
        /// </summary>
        private static readonly List<string> LowerArmHand = new List<string>()
        {
            Strings.BodyLocationHelper__LowerArmHand_ELBOW,
            Strings.BodyLocationHelper__LowerArmHand_WRIST,
            Strings.BodyLocationHelper__LowerArmHand_HAND,
            Strings.BodyLocationHelper__LowerArmHand_FINGERS,
            Strings.BodyLocationHelper__LowerArmHand_UPPER_EXTREMITY,
            Strings.BodyLocationHelper__LowerArmHand_UPPER_EXT,
            Strings.BodyLocationHelper__LowerArmHand__U_EXT
        };

        /// <summary>
        /// Body part 4, with region 2 for right, 4 for left, or both with no side, so the legs sit
        /// one region either side of the torso's 3.
        /// </summary>
        private static readonly List<string> UpperLeg = new List<string>()
        {
            Strings.BodyLocationHelper__UpperLeg_FEMUR,
            Strings.BodyLocationHelper__UpperLeg_KNEE,
            Strings.BodyLocationHelper__UpperLeg_LOWER_EXTREMITY,
            Strings.BodyLocationHelper__UpperLeg__L_EXT,
            Strings.BodyLocationHelper__UpperLeg_VENOUS_DOPPLER
        };

        /// <summary>
        /// Body part 5, with the same regions as UpperLeg: 2 for right, 4 for left, and both with
        /// no side.
        /// </summary>
        private static readonly List<string> LowerLegFoot = new List<string>()
        {
            Strings.BodyLocationHelper__LowerLegFoot_HEEL,
            Strings.BodyLocationHelper__LowerLegFoot_TIBIA,
            Strings.BodyLocationHelper__LowerLegFoot_FIBULA,
            Strings.BodyLocationHelper__LowerLegFoot_ANKLE,
            Strings.BodyLocationHelper__LowerLegFoot_FOOT,
            Strings.BodyLocationHelper__LowerLegFoot_TOES,
            Strings.BodyLocationHelper__LowerLegFoot_LOWER_EXTREMITY,
            Strings.BodyLocationHelper__LowerLegFoot__L_EXT,
            Strings.BodyLocationHelper__LowerLegFoot_VENOUS_DOPPLER
        };

        /// <summary>
        /// Both texts are upper-cased with the current culture before the substring tests, so a
        /// null argument throws NullReferenceException.
        /// </summary>
        public static bool InDifferentAreas(string a, string b)
        {
            string aVal = a.ToUpper();
            string bVal = b.ToUpper();

            int? aRegionMin = null;
            int? aBodyPartMin = null;
            int? aRegionMax = null;
            int? aBodyPartMax = null;
            int? bRegionMin = null;
            int? bBodyPartMin = null;
            int? bRegionMax = null;
            int? bBodyPartMax = null;

            // The side flags affect only the four limb lists; head, torso and full-body positions
            // ignore them.
            bool aLeft = false;
            bool aRight = false;
            bool bLeft = false;
            bool bRight = false;

            if (aVal.Contains(Strings.LEFT))
            {
                aLeft = true;
            }

            if (aVal.Contains(Strings.RIGHT))
            {
                aRight = true;
            }

            if (bVal.Contains(Strings.LEFT))
            {
                bLeft = true;
            }

            if (bVal.Contains(Strings.RIGHT))
            {
                bRight = true;
            }

            // Get BodyPart List and Region number for a and b
            if (BodyLocationHelper.Head.Any(aVal.Contains))
            {
                // Each match writes only the Min position, and the tests run in source order, so
                // the last matching list decides each text's Min values.
                aRegionMin = 3;
                aBodyPartMin = 0;
            }
            if (BodyLocationHelper.Head.Any(bVal.Contains))
            {
                bRegionMin = 3;
                bBodyPartMin = 0;
            }
            if (BodyLocationHelper.UpperTorso.Any(aVal.Contains))
            {
                aRegionMin = 3;
                aBodyPartMin = 1;
            }
            if (BodyLocationHelper.UpperTorso.Any(bVal.Contains))
            {
                bRegionMin = 3;
                bBodyPartMin = 1;
            }
            if (BodyLocationHelper.MidTorso.Any(aVal.Contains))
            {
                aRegionMin = 3;
                aBodyPartMin = 2;
            }
            if (BodyLocationHelper.MidTorso.Any(bVal.Contains))
            {
                bRegionMin = 3;
                bBodyPartMin = 2;
            }
            if (BodyLocationHelper.LowerTorso.Any(aVal.Contains))
            {
                aRegionMin = 3;
                aBodyPartMin = 3;
            }
            if (BodyLocationHelper.LowerTorso.Any(bVal.Contains))
            {
                bRegionMin = 3;
                bBodyPartMin = 3;
            }
            // A full-body match replaces any head or torso position set above, but a later limb
            // match replaces it in turn.
            if (BodyLocationHelper.FullBody.Any(aVal.Contains))
            {
                aRegionMin = 20;
                aBodyPartMin = 20;
            }
            if (BodyLocationHelper.FullBody.Any(bVal.Contains))
            {
                bRegionMin = 20;
                bBodyPartMin = 20;
            }
            if (BodyLocationHelper.UpperArmShoulder.Any(aVal.Contains))
            {
                // Right is tested before left, so a text containing both markers is treated as
                // right-sided.
                if (aRight)
                {
                    aRegionMin = 1;
                    aBodyPartMin = 2;
                }
                else if (aLeft)
                {
                    aRegionMin = 5;
                    aBodyPartMin = 2;
                }
                else
                {
                    // With no side marker, Min holds the right-side position and Max the left-side
                    // one, so the text is compared as both limbs.
                    aRegionMin = 1;
                    aBodyPartMin = 2;
                    aRegionMax = 5;
                    aBodyPartMax = 2;
                }
            }
            if (BodyLocationHelper.UpperArmShoulder.Any(bVal.Contains))
            {
                if (bRight)
                {
                    bRegionMin = 1;
                    bBodyPartMin = 2;
                }
                else if (bLeft)
                {
                    bRegionMin = 5;
                    bBodyPartMin = 2;
                }
                else
                {
                    bRegionMin = 1;
                    bBodyPartMin = 2;
                    bRegionMax = 5;
                    bBodyPartMax = 2;
                }
            }
            if (BodyLocationHelper.LowerArmHand.Any(aVal.Contains))
            {
                if (aRight)
                {
                    aRegionMin = 0;
                    aBodyPartMin = 2;
                }
                else if (aLeft)
                {
                    aRegionMin = 6;
                    aBodyPartMin = 2;
                }
                else
                {
                    aRegionMin = 0;
                    aBodyPartMin = 2;
                    aRegionMax = 6;
                    aBodyPartMax = 2;
                }
            }
            if (BodyLocationHelper.LowerArmHand.Any(bVal.Contains))
            {
                if (bRight)
                {
                    bRegionMin = 0;
                    bBodyPartMin = 2;
                }
                else if (bLeft)
                {
                    bRegionMin = 6;
                    bBodyPartMin = 2;
                }
                else
                {
                    bRegionMin = 0;
                    bBodyPartMin = 2;
                    bRegionMax = 6;
                    bBodyPartMax = 2;
                }
            }
            if (BodyLocationHelper.UpperLeg.Any(aVal.Contains))
            {
                if (aRight)
                {
                    aRegionMin = 2;
                    aBodyPartMin = 4;
                }
                else if (aLeft)
                {
                    aRegionMin = 4;
                    aBodyPartMin = 4;
                }
                else
                {
                    aRegionMin = 2;
                    aBodyPartMin = 4;
                    aRegionMax = 4;
                    aBodyPartMax = 4;
                }
            }
            if (BodyLocationHelper.UpperLeg.Any(bVal.Contains))
            {
                if (bRight)
                {
                    bRegionMin = 2;
                    bBodyPartMin = 4;
                }
                else if (bLeft)
                {
                    bRegionMin = 4;
                    bBodyPartMin = 4;
                }
                else
                {
                    bRegionMin = 2;
                    bBodyPartMin = 4;
                    bRegionMax = 4;
                    bBodyPartMax = 4;
                }
            }
            if (BodyLocationHelper.LowerLegFoot.Any(aVal.Contains))
            {
                if (aRight)
                {
                    aRegionMin = 2;
                    aBodyPartMin = 5;
                }
                else if (aLeft)
                {
                    aRegionMin = 4;
                    aBodyPartMin = 5;
                }
                else
                {
                    aRegionMin = 2;
                    aBodyPartMin = 5;
                    aRegionMax = 4;
                    aBodyPartMax = 5;
                }
            }
            if (BodyLocationHelper.LowerLegFoot.Any(bVal.Contains))
            {
                if (bRight)
                {
                    bRegionMin = 2;
                    bBodyPartMin = 5;
                }
                else if (bLeft)
                {
                    bRegionMin = 4;
                    bBodyPartMin = 5;
                }
                else
                {
                    bRegionMin = 2;
                    bBodyPartMin = 5;
                    bRegionMax = 4;
                    bBodyPartMax = 5;
                }
            }

            // The four flags cover the four pairings of positions: a Min with b Min, a Min with b
            // Max, a Max with b Min, and a Max with b Max; a flag stays null when either position
            // is missing.
            bool? inDifferentLeftRightArea = null;
            bool? inDifferentBodyPartArea = null;
            bool? inDifferentLeftRightAreaInverse = null;
            bool? inDifferentBodyPartAreaInverse = null;

            // For example, a right UpperArmShoulder text at (1,2) against an UpperTorso text at
            // (3,1) has a region gap of 2, which exceeds one, so this flag is true.
            if (aRegionMin.HasValue && aBodyPartMin.HasValue && bRegionMin.HasValue && bBodyPartMin.HasValue)
            {
                if (Math.Abs(aRegionMin.Value - bRegionMin.Value) > 1 || Math.Abs(aBodyPartMin.Value - bBodyPartMin.Value) > 1)
                {
                    inDifferentLeftRightArea = true;
                }
                else
                {
                    inDifferentLeftRightArea = false;
                }
            }

            // Exists only when b is a limb text without a side marker, since only that case sets
            // b's Max.
            if (aRegionMin.HasValue && aBodyPartMin.HasValue && bRegionMax.HasValue && bBodyPartMax.HasValue)
            {
                if (Math.Abs(aRegionMin.Value - bRegionMax.Value) > 1 || Math.Abs(aBodyPartMin.Value - bBodyPartMax.Value) > 1)
                {
                    inDifferentLeftRightAreaInverse = true;
                }
                else
                {
                    inDifferentLeftRightAreaInverse = false;
                }
            }

            if (aRegionMax.HasValue && aBodyPartMax.HasValue && bRegionMin.HasValue && bBodyPartMin.HasValue)
            {
                if (Math.Abs(aRegionMax.Value - bRegionMin.Value) > 1 || Math.Abs(aBodyPartMax.Value - bBodyPartMin.Value) > 1)
                {
                    inDifferentBodyPartArea = true;
                }
                else
                {
                    inDifferentBodyPartArea = false;
                }
            }

            // Computed only when both texts are unsided limbs.
            if (aRegionMax.HasValue && aBodyPartMax.HasValue && bRegionMax.HasValue && bBodyPartMax.HasValue)
            {
                if (Math.Abs(aRegionMax.Value - bRegionMax.Value) > 1 || Math.Abs(aBodyPartMax.Value - bBodyPartMax.Value) > 1)
                {
                    inDifferentBodyPartAreaInverse = true;
                }
                else
                {
                    inDifferentBodyPartAreaInverse = false;
                }
            }

            // Any pairing within one step on both numbers makes the areas count as the same. An
            // unsided UpperLeg text, (2,4) and (4,4), against a LowerTorso text at (3,3) has gaps
            // of 1 and 1 on the Min pairing, so the result is false.
            if ((inDifferentLeftRightArea.HasValue && !inDifferentLeftRightArea.Value) || (
                inDifferentLeftRightAreaInverse.HasValue && !inDifferentLeftRightAreaInverse.Value) || (
                inDifferentBodyPartArea.HasValue && !inDifferentBodyPartArea.Value) || (
                inDifferentBodyPartAreaInverse.HasValue && !inDifferentBodyPartAreaInverse.Value))
            {
                return false;
            }

            // Reached only when no computed pairing was within one step. An unsided LowerArmHand
            // text, (0,2) and (6,2), against a Head text at (3,0) has region gaps of 3 on both
            // pairings, so the result is true.
            if ((inDifferentLeftRightArea.HasValue && inDifferentLeftRightArea.Value) || (
                 inDifferentLeftRightAreaInverse.HasValue && inDifferentLeftRightAreaInverse.Value) || (
                 inDifferentBodyPartArea.HasValue && inDifferentBodyPartArea.Value) || (
                 inDifferentBodyPartAreaInverse.HasValue && inDifferentBodyPartAreaInverse.Value))
            {
                return true;
            }

            // No pairing was computed, which means at least one text matched no list.
            return false;
        }
    }
}
