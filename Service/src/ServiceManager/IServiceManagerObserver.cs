namespace Service.ServiceManager
{
    public interface IServiceManagerObserver
    {
        /// <summary>
        /// Takes no arguments, so observers fetch any state they need themselves.
        /// </summary>
        void Update();
    }
}
