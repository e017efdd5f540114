/*
 * Plain data classes for one order: the store, the bought items with their warehouse description
 * and components, the charge and the customer. Their lowercase property names match the JSON keys
 * the tests post, such as autoPrint, purchaseItems and charge.chargeStatus, so these shapes must
 * stay in step with that JSON.
 */
using System;

namespace order_hub_ionic_windows_app.Models
{
    public class BrandbankResponse
    {
        public string id { get; set; }
        public bool autoPrint { get; set; }
        public string purchaseType { get; set; }
        public DateTime due { get; set; }
        public DateTime orderTime { get; set; }
        /// <summary>
        /// Money is decimal, so amounts such as 1.50 keep exact cents rather than binary fractions.
        /// </summary>
        public decimal totalPrice { get; set; }
        public string note { get; set; }
        public Store store { get; set; }
        public PurchaseItem[] purchaseItems { get; set; }
        public Charge charge { get; set; }
        public CustomerUser customerUser { get; set; }
    }

    public class Store
    {
        public string name { get; set; }
        public string phoneNumber { get; set; }
    }

    public class PurchaseItem
    {
        public string name { get; set; }
        public string displayName { get; set; }
        public int quantity { get; set; }
        public decimal price { get; set; }
        public string ean { get; set; }
        public BdotItem bdotItem { get; set; }
        public Warehouse warehouse { get; set; }
        public PurchaseItemComponent[] purchaseItemComponents { get; set; }
    }

    public class BdotItem
    {
        public string comm_group { get; set; }
    }

    public class Warehouse
    {
        /// <summary>
        /// The description sits two levels down, at warehouse.brandbank_information.description,
        /// and either reference level can be null.
        /// </summary>
        public BrandbankInformation brandbank_information { get; set; }
    }

    public class BrandbankInformation
    {
        public string description { get; set; }
    }

    public class PurchaseItemComponent
    {
        public string name { get; set; }
        public string grouping { get; set; }
    }

    public class Charge
    {
        public string chargeStatus { get; set; }
        public string transactionId { get; set; }
    }

    public class CustomerUser
    {
        public string id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        /// <summary>
        /// This nested property has the same name as its class, so the phone is reached as
        /// customerUser.customerUser.phone.
        /// </summary>
        public Customer customerUser { get; set; }
    }

    public class Customer
    {
        public string phone { get; set; }
    }
}
