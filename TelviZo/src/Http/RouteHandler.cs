using System.Threading.Tasks;

namespace TelviZo.Http
{
    /// <summary>Handles one routed request.</summary>
    public delegate Task RouteHandler(RequestContext ctx);
}
