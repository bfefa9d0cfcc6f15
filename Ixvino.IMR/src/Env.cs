/*
 * Reports Mono by whether the type Mono.Runtime can be resolved.
 */
using System;
using System.Net.NetworkInformation;

namespace Ixvino.IMR
{
    public class Env
    {
        public static bool IsRunningOnMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }
    }
}
