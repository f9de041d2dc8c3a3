/*
 * Lists storage classes by name, with UNKNOWN as the last member.
 */
namespace evrivan_lib
{
    public enum StorageClass
    {
        STANDARD,
        STANDARD_IA,
        ONEZONE_IA,
        REDUCED_REDUNDANCY,
        UNKNOWN
    }
}
