/*
 * Attribute that pairs a property with a stored-procedure parameter name and a SQL type.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public class SpArguments : Attribute
    {
        public string Name { get; set; }
        public ArgumentType Type { get; set; }
    }
}
