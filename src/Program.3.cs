using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace PriceChecker1CServer
{
    public partial class Program
    {
    }
}
