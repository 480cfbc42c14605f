/*
 * Volume protection status (values 0 to 3) and encryption kind (values 0 to 4), as two enums with
 * explicit values.
 */
namespace utilities
{
    public enum VolEncryptStatus
    {
        Unprotected = 0,
        Protected = 1,
        Unknown = 2,
        Error = 3
    }
    public enum VolEnecryptionType
    {
        ENC_NONE=0,
        ENC_HW=1,
        ENC_BITLOCKER=2,
        ENC_DDPE=3,
        ENC_OTHER=4
    }
}
