/*
 * Holds one process-wide service provider; GetService throws when Provider is unset or lacks T.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        public static IServiceProvider? Provider { get; set; }

        public static T GetService<T>() where T : notnull
        {
            return Provider!.GetRequiredService<T>();
        }
    }
}
