using AlgoPluginInterface;


namespace AlgoPluginDataManager
{ 
    /// <summary>
    /// Creates the data manager for a chosen source. The result is held in one static field, so
    /// each call replaces the manager every caller sees.
    /// </summary>
    public class DataManagerFactory
    {
        #region DataManager  declaration
        /// <summary>
        /// Shared by every caller; only the two factory methods below assign it.
        /// </summary>
        public static DataManager _objDatamanager;
        #endregion

        #region Interface Methods
        /// <summary> This function is using to create object of DataManager as per the sourceType argument 
        /// <param name="sourceType"> sourceType value can be Sensor or File</param>
        ///</summary>
        public static DataManager GetDataManager(DataSourceType sourceType, IAlgoPluginLib algoLib, string shuttleID = "", string ramFileName = "")
        {
           
            //Creation of sensor manager if user is using SENSOR configuration
            switch (sourceType)
            { 
                // For live boards the concrete manager type depends on the board id string.
                case DataSourceType.Sensor:
                    CreateSensorManager(algoLib, shuttleID, ramFileName);                   
                    break;

                case DataSourceType.File:
                    // Logged files always use FileManager, whatever board id is passed.
                    _objDatamanager = new FileManager(algoLib);
                    break;
            }           
            // For a source type that matches neither case, this returns whatever manager was
            // created last, or null if none was created.
            return _objDatamanager;

        }
        #endregion

        #region private helper methods
        /// <summary> This method is used to create sensor manager as per shuttle ID
        /// <param name="algoLib"> representing DLLHandler</param>
        /// <param name="shuttleID"> representing shuttle ID value</param>
        ///</summary> 
        private static void CreateSensorManager(IAlgoPluginLib algoLib, string shuttleID, string fileName="")
        {
            // Ids are compared as exact strings, so "0x18" and "0X18" select different branches.
            // An unknown id or an empty id falls through to the generic SensorManager.
            switch (shuttleID)
            {
                case "0x18":
                    _objDatamanager = new BMISensorManager(algoLib, false);
                    break;

                case "0xD8"://BMI160 custom Board
                    _objDatamanager = new BMISensorManager(algoLib, true);
                    break;

                case "0x38"://BMI160 BMM150 DK Board
                    _objDatamanager = new BMISensorManager(algoLib, true, "", true);
                    break;

                case "0x58"://BMA456
                    _objDatamanager = new BMISensorManager(algoLib, false);
                    break;

                case "0x1B8"://BMI Custom Board
                    // Only this id passes the file name on to the manager.
                    _objDatamanager = new BMISensorManager(algoLib, false,fileName);
                    break;

                default:
                    _objDatamanager = new SensorManager(algoLib);
                    break;
            }
        }
        #endregion  
    }
}
