// The one class of the mod RaidMode that the Runic Bow guards against (job 2).
namespace RaidMode
{
    public class CharacterEquipment_Update
    {
        public static int Runs;

        public static void Postfix(CharacterEquipment __instance)
        {
            Runs++;
        }
    }
}
