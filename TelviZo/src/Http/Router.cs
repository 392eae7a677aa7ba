/*
 * Stores handlers in a dictionary keyed by "METHOD path". Map overwrites any handler already
 * registered for the same key, and Get, Post and Delete are shorthands for Map with a fixed
 * method.
 */
using System;
using System.Collections.Generic;

namespace TelviZo.Http
{
    /// <summary>Exact-match path router keyed by method and path. No route params.</summary>
    public sealed class Router
    {
        private readonly Dictionary<string, RouteHandler> _routes =
            new Dictionary<string, RouteHandler>(StringComparer.OrdinalIgnoreCase);

        public Router Map(string method, string path, RouteHandler handler)
        {
            _routes[Key(method, path)] = handler;
            return this;
        }

        public Router Get   (string path, RouteHandler h) => Map("GET",    path, h);
        public Router Post  (string path, RouteHandler h) => Map("POST",   path, h);
        public Router Delete(string path, RouteHandler h) => Map("DELETE", path, h);

        public bool TryGet(string method, string path, out RouteHandler handler)
            => _routes.TryGetValue(Key(method, path), out handler);

        /// <summary>
        /// Normalization example: "get" with "/Health/" becomes "GET /health", so trailing-slash
        /// and case variants share one route. The root "/" trims to an empty path.
        /// </summary>
        private static string Key(string method, string path)
            => (method.ToUpperInvariant() + " " + path.TrimEnd('/').ToLowerInvariant());
    }
}
