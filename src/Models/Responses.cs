/*
 * Response bodies for the server's endpoints: two string-keyed dictionaries that start empty, and
 * a barcode answer holding a numeric result, a message and an optional product whose details are
 * all strings defaulting to empty.
 */
namespace PriceChecker1CServer.Models
{
    public class GetPriceTypesResponse
    {
        public Dictionary<string, string> PriceTypes { get; set; } = new();
    }

    public class GetStoresResponse
    {
        public Dictionary<string, string> Stores { get; set; } = new();
    }

    public class BarcodeResponse
    {
        public class ProductInfo
        {
            public string Name { get; set; } = "";
            public string Price { get; set; } = "";
            public string Currency { get; set; } = "";
            public string Image { get; set; } = "";
            public string Info { get; set; } = "";
            public string Quantity { get; set; } = "";
        }

        public int Result { get; set; }
        public string Message { get; set; } = "";
        public ProductInfo? Product { get; set; }

        /// <summary>
        /// Declaring the copy constructor drops the implicit parameterless one, so it is written
        /// out for object initializers and for deserializers that need it.
        /// </summary>
        public BarcodeResponse() { }

        // Copies Product too, so changing the copy's product leaves the original intact.
        public BarcodeResponse(BarcodeResponse other)
        {
            Result = other.Result;
            Message = other.Message;
            // When the source has no product, the copy's Product stays null, since that property
            // has no initializer.
            if (other.Product != null)
            {
                Product = new ProductInfo
                {
                    Name = other.Product.Name,
                    Price = other.Product.Price,
                    Currency = other.Product.Currency,
                    Image = other.Product.Image,
                    Info = other.Product.Info,
                    Quantity = other.Product.Quantity,
                };
            }
        }
    }
}
