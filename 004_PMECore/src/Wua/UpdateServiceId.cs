/*
 * String identifiers for the Windows, Microsoft and WSUS update services, held as constants.
 */
namespace PME.Core.Wua
{
    public static class UpdateServiceId
    {
        public const string Windows = "9482f4b4-e343-43b6-b170-9a65bc822c77";
        public const string Microsoft = "7971f918-a847-4430-9279-4a52d1efe18d";
        public const string Wsus = "3da21691-e39d-4da6-8a4b-b43877bcb1b7";
    }
}
