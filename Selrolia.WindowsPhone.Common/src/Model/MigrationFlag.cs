/*
 * Names one-off data migrations; TileImages is 1, leaving 0 without a name.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum MigrationFlag
    {
        TileImages = 1,
    }
}
