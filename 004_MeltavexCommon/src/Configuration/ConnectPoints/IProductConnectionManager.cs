namespace Meltavex.Common.Configuration.ConnectPoints
{
    using Meltavex.Common.Remoting;
    using Meltavex.Remote.Client;

    /// <summary>
    /// ProductConnectionManagers are used to manage ConnectPoints for any given product that is
    ///  using the ConnectPointManager.  ProductServices or ProductPublications should not
    ///  need to have direct access to a ProductConnectionManager.  Further, only the ConnectPointManager
    ///  needs to touch a ProductConnectionManager.  Not even Services of the ConnectPointManager
    ///  should go directly to a ProductConnectionManager.
    /// </summary>
    internal interface IProductConnectionManager
    {
        /// <summary>
        /// Performs any initialization for the ProductConnectionManager to get it
        ///  going properly.  This should be called immediately following construction.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Sets the product connect points.  If the parameter is null, this has the result of
        ///  specifying operation in Passive/Default Mode.
        /// </summary>
        /// <param name="points">The product points to set, or null to go to the defaults.</param>
        void SetProductPoints(ConnectPoint[] points);

        /// <summary>
        /// Enumerates the current set of managed product connection points.
        /// </summary>
        ManagedConnectPoint[] Points { get; }

        /// <summary>
        /// Identifies the 'best' preferred point for the given ProductConnectionManager.
        /// </summary>
        ManagedConnectPoint GetPreferredPoint();

        /// <summary>
        /// Identifies the 'best' preferred point for the given ProductConnectionManager.  This 
        ///  method does not throw exceptions if there is no preferred point.  It simply returns false.
        /// </summary>
        /// <param name="point">
        /// Receives a ConnectPoint instance if successful, otherwise is null.  If this method
        ///  returns true and a value is not written to this physical parameter, it is a signal
        ///  that the default ConnectPoint for this operation is valid, but undefined.  This will
        ///  occur in Passive/Default mode.
        /// </param>
        /// <returns>True if a preferred point was identified.  Otherwise false.</returns>
        bool TryGetPreferredPoint(out ManagedConnectPoint point);

        /// <summary>
        /// Indicates that the ProductConnectionManager should begin testing its connection points.
        /// This method may NOT be used if the ProductConnectionManager is in Passive/Default Mode.
        /// </summary>
        void StartTestingPoints();
    } // interface IProductConnectionManager
}
