using System.ComponentModel.Design;

namespace torneTec.Runtime.Utility
{
    /// <summary>
    /// Process-wide registry of services, such as the navigator window that the host program registers.
    /// </summary>
    public sealed class ServiceProvider
    {
        /// <summary>
        /// Registered services by their type.
        /// </summary>
        private readonly ServiceContainer services = new ServiceContainer();

        /// <summary>
        /// Instantiation.
        /// </summary>
        private ServiceProvider()
        {
        }

        /// <summary>
        /// The one instance of the process.
        /// </summary>
        public static ServiceProvider Instance { get; } = new ServiceProvider();

        /// <summary>
        /// Registers a service under its type.
        /// </summary>
        /// <typeparam name="T">Type the service is asked for by.</typeparam>
        /// <param name="service">Service.</param>
        public void AddService<T>(T service)
        {
            services.AddService(typeof(T), service);
        }

        /// <summary>
        /// Gets a registered service.
        /// </summary>
        /// <typeparam name="T">Type the service is asked for by.</typeparam>
        /// <returns>The service, or null when none is registered.</returns>
        public T GetService<T>() where T : class
        {
            return services.GetService(typeof(T)) as T;
        }
    }
}
