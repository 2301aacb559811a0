/*
 * Declares one member that takes a SmartRevitAppBase app to register.
 */
using Ac.Dock.Api.Model.Apps;

namespace Ac.Dock.Api.Interfaces
{
    public interface IRegisterApp
    {
        void RegisterApp(SmartRevitAppBase app);
    }
}
