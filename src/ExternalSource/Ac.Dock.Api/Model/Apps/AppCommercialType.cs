/*
 * Marks an app as free or commercial, as AppDescription.AppCommerceType holds it.
 */
namespace Ac.Dock.Api.Model.Apps
{
    public enum AppCommercialType
    {
        Free,
        Commercial
    }
}
