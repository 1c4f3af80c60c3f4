namespace PriceChecker1CServer.Models
{
    // Nullable strings: MVC would otherwise require them, and a database user or password may
    // be empty.
    public class ConnectionTestRequest
    {
        public string? Platform { get; set; } = "";
        public string? DbPath { get; set; } = "";
        public string? DbUser { get; set; } = "";
        public string? DbPassword { get; set; } = "";
    }

    public class GetPriceTypesRequest : ConnectionTestRequest
    {
    }

    public class GetStoresRequest : ConnectionTestRequest
    {
    }

    public class BarcodeRequest
    {
        public string? Barcode { get; set; } = "";
    }
}
