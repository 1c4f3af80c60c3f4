using Microsoft.AspNetCore.Mvc;

using Newtonsoft.Json;

using static System.Net.Mime.MediaTypeNames;

namespace PriceChecker1CServer
{
    public partial class Program
    {
    }
}
