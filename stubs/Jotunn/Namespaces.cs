// Replacement for the Jotunn namespaces the plug-in imports but takes nothing from (Jotunn.Configs, Jotunn.Utils).
namespace Jotunn.Configs
{
    public class ItemConfig
    {
    }
}

namespace Jotunn.Utils
{
    public static class AssetUtils
    {
    }
}
