/*
 * Names four tool groups: General, Architecture, Structure and Mep.
 */
namespace Ac.Dock.Api.Model.Apps
{
    public enum ToolGroup
    {
        General,
        Architecture,
        Structure,
        Mep
    }
}
