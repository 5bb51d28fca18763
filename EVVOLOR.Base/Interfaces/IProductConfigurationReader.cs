/*
 * Turns the file at a given path into a ProductConfiguration.
 */
using EVVOLOR.Base.Tests;

namespace EVVOLOR.Base.Interfaces
{
    public interface IProductConfigurationReader
    {
        ProductConfiguration Reader(string filename);
    }
}
