/*
 * Declares an internal class with no members in the services namespace.
 */
namespace PixiWarsLauncher.Services;

internal class ManifestEntry
{
}
