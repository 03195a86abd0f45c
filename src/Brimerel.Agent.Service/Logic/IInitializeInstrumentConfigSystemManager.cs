namespace Brimerel.Agent.Service.Logic
{
    /// <summary>
    /// The interface for initializing the instrument config system
    /// </summary>
    public interface IInitializeInstrumentConfigSystemManager
    {
        /// <summary>
        /// Initializes the system
        /// </summary>
        void InitializeSystem();

        /// <summary>
        /// Both members return void, so callers learn of a failure only through exceptions.
        /// </summary>
        void UpdateDeviceStatusAndAcqDetail();
        void SetChroDataReader();
    }
}
