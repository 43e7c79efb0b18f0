/*
 * Defines the exception raised when a named search engine configuration cannot be read.
 */
using System;

namespace Quaretix.InShop.DataExchange.SearchEngines
{
    public class ESearchEngineConfigError: Exception
    {
        public ESearchEngineConfigError(string configName): base($"Error reading config {configName}")
        {
        }
    }
}
