// The one class of the mod RaidMode that the Runic Bow guards against.
namespace RaidMode
{
    public class CharacterEquipment_Update
    {
        /// <summary>
        /// Counts calls so that tests can see whether the postfix was skipped.
        /// </summary>
        public static int Runs;

        public static void Postfix(CharacterEquipment __instance)
        {
            Runs++;
        }
    }
}
