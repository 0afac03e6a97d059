/*
 * Reads a health report as XML from a COM object created by CLSID and turns it into health
 * results. Status.Latest builds a new Status on every access, so each Execute makes its own COM
 * call and parses a fresh document. HealthCheckBase subclasses pass an XPath that selects one
 * product's item elements and reduce them to a single colour-coded result. DetailsBase subclasses
 * select stat elements and publish each one's name and text as a feature property.
 */
using System;
using System.Xml;
using System.Collections.ObjectModel;
using Microsoft.WindowsServerSolutions.SystemHealth.Infrastructure;

namespace selderen
{
    public class Status
    {
        private XmlDocument xml;

        /// <summary>
        /// Nothing is cached: each read constructs a new Status, which calls the COM method again
        /// and may throw.
        /// </summary>
        public static Status Latest
        {
            get
            {
                return new Status();
            }
        }

        public XmlDocument Xml
        {
            get
            {
                return xml;
            }
        }

        private Status()
        {
            xml = new XmlDocument();
            
            // The type is resolved by CLSID and the method is called late-bound through
            // reflection, so its name is only matched at run time.
            Type selderenObj = Type.GetTypeFromCLSID(new Guid("504563AC-A43C-434c-AFEF-21B540245D6B"));
            object selderenPTR = Activator.CreateInstance(selderenObj);

            // The cast uses as, so a result that is not a string becomes null and is rejected
            // below like an empty one.
            string data = 
                selderenObj.InvokeMember(
                    "getHealthStatus",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    selderenPTR,
                    new object[] { }
                ) as string;

            // A null or empty reply throws here, and malformed XML makes LoadXml throw; both are
            // caught by the callers.
            if (!string.IsNullOrEmpty(data))
            {                
                xml.LoadXml(data);
            }
            else
            {
                throw new Exception("getHealthStatus() returned empty status");
            }
        }
    }

    public class HealthCheckBase : HealthCheck
    {
        String query;
        
        protected HealthCheckBase(String query)
        {
            this.query = query;
        }
        
        public override HealthCheckResult Execute()
        {
            HealthCheckResult result = new HealthCheckResult();
            // Starting at green means an item changes the result only when its mapped status
            // compares greater.
            result.Status = SecurityFeatureHealthStatus.green;

            Status status;
            try
            {
                status = Status.Latest;
            }
            catch (Exception)
            {
                // Any failure, from creating the COM object through parsing the XML, becomes a
                // black result instead of an exception.
                result.Status = SecurityFeatureHealthStatus.black;
                result.Detail = "Main Service is unavailable";
                return result;
            }

            foreach (XmlElement node in status.Xml.SelectNodes(query))
            {
                SecurityFeatureHealthStatus status2;
                // GetAttribute returns an empty string when the attribute is missing, so such
                // items reach default and are skipped, as is any unlisted value.
                switch (node.GetAttribute("status"))
                {
                    case "not-installed":
                        status2 = SecurityFeatureHealthStatus.white;
                        break;
                    case "warning":
                        status2 = SecurityFeatureHealthStatus.yellow;
                        break;
                    case "critical":
                        status2 = SecurityFeatureHealthStatus.red;
                        break;
                    default:
                        continue;
                }

                // This relies on the enum's numeric order: the highest-valued status wins, and on
                // a tie the first item found keeps its Detail text.
                if (status2 > result.Status)
                {
                    result.Status = status2;
                    result.Detail = node.InnerText;
                }
            }
            
            return result;
        }
    }
    
    public class AVFeaturesCheck : HealthCheckBase
    {
        public AVFeaturesCheck()
            : base("root/item[@product='av']") { }
    }

    public class AUACheck : HealthCheckBase
    {
        public AUACheck()
            : base("root/item[@product='aua']") { }
    }

    public class SpamCheck : HealthCheckBase
    {
        public SpamCheck()
            : base("root/item[@product='spam']") { }
    }

    public class DetailsBase : FeatureDetailGroup
    {
        private String query;
        
        public DetailsBase(String query)
        {
            this.query = query;
        }

        public override Collection<HealthCheckResult> Execute()
        {
            Collection<HealthCheckResult> result = new Collection<HealthCheckResult>();

            Status status;
            try
            {
                status = Status.Latest;
            }
            catch
            {
                // Any failure yields no details rather than an error.
                return result;
            }

            // Each selected stat element becomes one property named by its name attribute, while
            // the returned collection itself stays empty.
            foreach (XmlElement node in status.Xml.SelectNodes(query))
            {
                AddFeatureProperty(node.GetAttribute("name"), node.InnerText);
            }

            return result;
        }
    }

    public class AVDetails : DetailsBase
    {
        public AVDetails()
            : base("root/stat[@product='av']") { }
    }

    public class SpamDetails : DetailsBase
    {
        public SpamDetails()
            : base("root/stat[@product='spam']") { }
    }
}
