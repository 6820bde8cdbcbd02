namespace Meltavex.Common.Configuration.ConnectPoints
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Meltavex.Common.Remoting;
    using Meltavex.Remote.Client;

    // ProductConnectionManagers are used to manage ConnectPoints for any given product that is using the ConnectPointManager.
    // ProductServices or ProductPublications should not need to have direct access to a ProductConnectionManager.
    // Further, only the ConnectPointManager needs to touch a ProductConnectionManager.
    // Not even Services of the ConnectPointManager should go directly to a ProductConnectionManager.
    internal class ConfiguredProductConnectionManager : ProductConnectionManagerBase
    {
        private readonly ConnectPointConfigurationProcessor _configurationProcessor;
        
        public ConfiguredProductConnectionManager(String productName, ConnectPointConfigurationProcessor configurationProcessor)
            : base(productName)
        {
            _configurationProcessor = configurationProcessor;
        }

        /// <summary>
        /// Builds the list from configured points first, then the last point that worked. Clearing
        /// Readonly lets SetProductPoints replace these points later.
        /// </summary>
        protected override void SetDefaultConnectPoints()
        {
            var newPoints = new List<ManagedConnectPoint>();
            ManagedConnectPoint bestPossiblePoint = null;

            //loading connect points from app.config file with highest priority
            Readonly = false;

            // The processor and its result must not be null here; GetInstance(productName) passes
            // a null processor.
            ConnectPoint[] configuedPoints = _configurationProcessor.GetConfiguredConnectPoints(ProductName);

            // load the points defined in config
            if (configuedPoints.Any())
            {
                foreach (ConnectPoint configedPoint in configuedPoints)
                {
                    var configedManagedPoint = new ManagedConnectPoint(configedPoint, ProductName);

                    // The first configured point is the initial preferred one.
                    if (bestPossiblePoint == null)
                    {
                        bestPossiblePoint = configedManagedPoint;
                    }

                    newPoints.Add(configedManagedPoint);
                }

            }

            //loading any connection points from which we had a good connection in the past
            ConnectPoint lastPointUsed = ConnectPointSettings.GetConnectPoint(ProductName);
            if (lastPointUsed != null)
            {
                // The match needs the exact address string and port; the string comparison is
                // case-sensitive.
                ConnectPoint inConfiguredPoints = configuedPoints.FirstOrDefault(p => (p.Address == lastPointUsed.Address && p.Port == lastPointUsed.Port));
                if (inConfiguredPoints != null)
                {
                    // this merges the config and the app settings
                    bestPossiblePoint = new ManagedConnectPoint(inConfiguredPoints, ProductName);
                }
                else
                {
                    // A remembered point missing from config is appended after the configured
                    // ones.
                    newPoints.Add(new ManagedConnectPoint(lastPointUsed, ProductName));
                }

                // if these are hte only points that exist then they are the best point
                if (bestPossiblePoint == null)
                {
                    bestPossiblePoint = newPoints[0]; //assuming there is at least 1 point if newPoints is not empty
                }
                else if (inConfiguredPoints == null)
                {
                    // previously working point is the best place to start
                    bestPossiblePoint = newPoints[newPoints.Count - 1];
                }
            }

            // setting new connect points
            SetPoints(newPoints.ToArray());

            // Null only when there are neither configured nor remembered points. In that case a
            // preferred point set by an earlier call stays as it was.
            if (bestPossiblePoint != null)
            {
                SetPreferredPoint(bestPossiblePoint);
            }
        }
    }
}
