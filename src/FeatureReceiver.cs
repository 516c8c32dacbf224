/*
 * Registers the Articles Web Part with a product store when the feature is activated, and
 * uninstalls it from that store when the feature is deactivated. Each handler builds a fresh
 * ProductStore from the feature's receiver properties.
 */
using System.Security.Permissions;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Web.UI.WebControls.WebParts;
using Garverio.SharePoint.Licensing;

namespace Garverio.SharePoint.Components.Articles
{
    class FeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Activation and deactivation both pass this name, so the uninstall matches the entry that
        /// activation registered.
        /// </summary>
        private const string _productName = "Articles Web Part";

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ProductStore productStore = new ProductStore(properties);
            productStore.AddProductToProductStore(_productName, "Create lists of good looking content in SharePoint quickly.", "1.0.0", new string[] { "Garverio.SharePoint.Components.Articles" });
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            ProductStore productStore = new ProductStore(properties);
            productStore.UninstallProductFromProductStore(_productName);
        }
    }
}
