// Stand-in for the maker's licensing library, which can't be had. It records the products that are
// installed, and always refuses a licence: no product is licensed here and no trial is granted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;

namespace Garverio.SharePoint.Licensing
{
    public class ProductStore
    {
        // Name, description, version and namespaces of each product installed.
        private static readonly List<Tuple<string, string, string, string[]>> _products = new List<Tuple<string, string, string, string[]>>();

        public ProductStore(SPFeatureReceiverProperties properties) { }

        public void AddProductToProductStore(string name, string description, string version, string[] namespaces)
        {
            lock (_products) _products.Add(Tuple.Create(name, description, version, namespaces));
        }

        public void UninstallProductFromProductStore(string name)
        {
            lock (_products) _products.RemoveAll(p => p.Item1 == name);
        }

        // The name of the product installed for the namespace, or null.
        internal static string Find(string productNamespace)
        {
            lock (_products) return _products.Where(p => p.Item4.Contains(productNamespace)).Select(p => p.Item1).FirstOrDefault();
        }
    }

    public class License
    {
        // Adds the control only for a licensed product: here, never.
        public void LicenseControl(ControlCollection controls, Control control, string productNamespace)
        {
            string product = ProductStore.Find(productNamespace);
            controls.Add(new LiteralControl("<p>" + HttpUtility.HtmlEncode(product == null
                ? "This product is not installed."
                : product + " is not licensed.") + "</p>"));
        }

        public string GetFreeTrialMessage(string productNamespace)
        {
            string product = ProductStore.Find(productNamespace) ?? "This product";
            return "<p>" + HttpUtility.HtmlEncode(product + ": no free trial is available.") + "</p>";
        }
    }
}
