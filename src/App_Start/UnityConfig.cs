/*
 * Creates the Unity container once, on first access, because Lazy runs its factory a single time
 * even when callers race. WebLog is registered as a singleton, so every LoggerInstance read
 * resolves the same ILogger.
 */
using System;
using IXVEVO.Displays.Log;
using Unity;

namespace IXVEVO.Hinch.Server.Web
{
    /// <summary>
    /// Builds the Unity container and hands out what it holds.
    /// </summary>
    public static class UnityConfig
    {
        private static readonly Lazy<IUnityContainer> container = new Lazy<IUnityContainer>(() =>
        {
            var unityContainer = new UnityContainer();
            RegisterTypes(unityContainer);
            return unityContainer;
        });

        public static IUnityContainer Container => container.Value;

        public static ILogger LoggerInstance => Container.Resolve<ILogger>();

        public static void RegisterTypes(IUnityContainer unityContainer)
        {
            unityContainer.RegisterSingleton<ILogger, WebLog>();
        }
    }
}
