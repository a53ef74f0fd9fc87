namespace CommandServiceClient
{
    /// <summary>
    /// Represents an type of service endpoint that is available in the data storage infrastructure. Each endpoint corresponds
    /// to a different client side proxy.
    /// </summary>
    public enum ProxyEndpoint
    {
        /// <summary>
        /// -1 marks an invalid endpoint, and the proxy generator rejects it as unknown.
        /// </summary>
        Unknown = -1, //!< This is an unknown and invalid service endpoint.
        /// <summary>
        /// The numeric values may be stored or sent elsewhere, so changing one can break callers
        /// that use the number rather than the name.
        /// </summary>
        StreamingDataViaLocal = 0,  //!< The endpoint for tcp/streamed Data services centrally hosted in the data warehouse but accessed through the local server
        StreamingDataCentral = 1,  //!< The endpoint for tcp/streamed Data services centrally hosted in the data warehouse, accessed directly
        Download = 2, //!< The endpoint for the download service, accessed directly, buffered local
        FastResponseData = 3,  //!< The endpoint for getting data back from the local server without having to wait for 4.x slowness
        FastResponsePermissions = 4,  //!< The endpoint for getting permissions back from the local server without having to wait for 4.x slowness
        /// <summary>
        /// Both this and Local always connect directly to the local server, whatever
        /// USELOCALSERVICE says.
        /// </summary>
        FastResponseLocal = 5,  //!< The endpoint for getting data back from the local server without having to wait for 4.x services slowness
        Files = 6, //!< The endpoint for files service, accessed directly, buffered local
        NonStreamingPermissionsViaLocal = 7, //!< The endpoint for tcp/non-streamed Permissions services centrally hosted in the data warehouse but accessed through the local server
        /// <summary>
        /// This and the other two Central endpoints are the only ones that connect straight to the
        /// central server without going through the local server.
        /// </summary>
        NonStreamingPermissionsCentral = 8, //!< The endpoint for tcp/non-streamed Permissions services centrally hosted in the data warehouse, accessed directly (when doing authentication, we may need this one
        StreamingPermissionsViaLocal = 9, //!< The endpoint for tcp/streamed permissions services + local server is production..
        StreamingPermissionsCentral = 10, //!< The endpoint for a streamed permission services + local server if QA and diversion isn't needed
        /// <summary>
        /// The proxy generator routes this through the local service relay unless USELOCALSERVICE
        /// is 0.
        /// </summary>
        Upload = 11, //!< The endpoint for upload file services, local buffered service and direct-to-central
        Local = 12,  //!< A non-central server based proxy.
    } ;
}
