/*
 * Groups four services into one object; each is set once in the constructor and can only be read
 * afterwards.
 */
using IOServerConnection.Services;

namespace FleetViewClient.Services
{
    class FMSContext
    {
        public FMSContext(DatabaseService dbService, LoggingService loggingService, SendingDataService sendingDataService, ChannelDataController controller)
        {
            DBService = dbService;
            LoggingService = loggingService;
            SendingDataService = sendingDataService;
            ChannelDataController = controller;
        }

        /// <summary>
        /// Typed as DatabaseService, not as the DBService class in this namespace.
        /// </summary>
        public DatabaseService DBService { get; private set; }

        public LoggingService LoggingService { get; private set; }

        public SendingDataService SendingDataService { get; private set; }

        public ChannelDataController ChannelDataController { get; private set; }
    }
}
