/*
 * Holds the demo's transaction stages and the keys of encryption display settings.
 */
namespace contact_emv_demo
{
    class Enums
    {
        public enum TRANSACTION_STATE { UNKNOWN, AUTHENTICATE_WAITING, COMPLETE_WAITING, COMPLETED }

        public enum ENCRYPTION_SETTINGS { DATA, KSN, ENCRYPTION_TYPE, KEY_MODE }
    }
}
