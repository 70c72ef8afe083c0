/*
 * Gives each sign one line of text from a fixed list of sayings. The first sign to wake shuffles a
 * static deck of indices once, and each sign then reads the deck entry at its own Slot. Because
 * the deck is a permutation, signs whose slots differ modulo the list length show different
 * sayings.
 */
using TMPro;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>Shows a canned signage saying per slot, from a deck shuffled once. A little bit of municipal personality.</summary>
    public class YardSign : MonoBehaviour
    {
        static readonly string[] Sayings =
        {
            "KEEP\nOUR TOWN\nMOVING",
            "GOOD\nWORK\nBUILDS\nBRIGHTER\nTOMORROWS",
            "CLEAN\nPARKS\nSAFE ROADS\nSTRONGER\nCOMMUNITY",
            "DAYS\nWITHOUT\nINCIDENT:\n0",
            "LIFT WITH\nYOUR LEGS\nNOT YOUR\nCOWORKER",
            "IF YOU\nCAN READ\nTHIS\nGET BACK\nTO WORK",
            "WE FILL\nHOLES\nYOU FILL\nFORMS",
            "PLEASE\nRETURN\nALL CONES",
            "THE TRUCK\nIS NOT\nA RAMP",
            "HYDRANTS\nARE NOT\nTOYS",
            "WASH\nYOUR\nHANDS\n(AND THE\nTRUCK)",
            "COFFEE\nIS A\nSAFETY\nITEM",
            "SAFETY\nFIRST\nLUNCH\nSECOND",
            "HARD HATS\nREQUIRED\nSOFT HEARTS\nWELCOME",
            "NO JOB\nTOO SMALL\nSOME JOBS\nTOO HEAVY",
            "PRIDE\nIN EVERY\nPOTHOLE",
            "THINK\nBEFORE\nYOU\nSHOVEL",
            "DO NOT\nFEED THE\nRACCOONS",
            "TEAMWORK\nMAKES THE\nDUMP RUN\nWORK",
            "REPORT\nALL\nLOOSE\nGOATS",
            "WE'RE\nNOT LOST\nWE'RE\nSURVEYING",
            "ORANGE\nIS THE\nNEW\nSAFE",
            "MIND\nTHE\nSINKHOLE",
            "BACK UP\nSLOWLY\nBEEP\nPROUDLY",
            "A CLEAN\nSTREET\nIS A\nHAPPY\nSTREET",
            "CONES\nARE\nFRIENDS",
            "STAY\nHYDRATED\nNOT\nFLOODED",
            "SMILE\nYOU'RE\nON\nTHE CLOCK",
            "MEASURE\nTWICE\nDIG\nONCE",
            "YOUR\nMOTHER\nDOESN'T\nWORK HERE",
        };

        /// <summary>
        /// Static, so every sign reads the same permutation and it is built only once, by whichever
        /// sign wakes first.
        /// </summary>
        static int[] deck;
        public TMP_Text Text;
        public int Slot;

        void Awake()
        {
            if (deck == null)
            {
                deck = new int[Sayings.Length];
                for (int i = 0; i < deck.Length; i++) deck[i] = i;
                // A Fisher–Yates shuffle. It walks i down from the last index and swaps with a
                // random j in [0, i]. The integer Random.Range excludes its maximum, hence i + 1.
                for (int i = deck.Length - 1; i > 0; i--)
                {
                    int j = Random.Range(0, i + 1);
                    (deck[i], deck[j]) = (deck[j], deck[i]);
                }
            }
            // Abs then modulo keeps any Slot in range. With 30 sayings, Slot -3 reads deck[3] and
            // Slot 31 reads deck[1]. Without a Text nothing is set.
            if (Text) Text.text = Sayings[deck[Mathf.Abs(Slot) % deck.Length]];
        }
    }
}
