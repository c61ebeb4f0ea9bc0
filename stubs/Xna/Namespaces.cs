// Stand-in for XNA Framework 2.0: namespaces the project imports but does not use; each holds one placeholder so the import compiles.
namespace Microsoft.Xna.Framework.Media
{
    internal static class Placeholder
    {
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    internal static class Placeholder
    {
    }
}

namespace Microsoft.Xna.Framework.Storage
{
    internal static class Placeholder
    {
    }
}

namespace Microsoft.Xna.Framework.Graphics.PackedVector
{
    internal static class Placeholder
    {
    }
}
