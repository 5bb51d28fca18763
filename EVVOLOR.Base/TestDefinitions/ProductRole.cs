/*
 * A named role of a product, with the commands that a worker given this role runs.
 */
using System.Collections.Generic;

namespace EVVOLOR.Base.Tests
{
    public class ProductRole
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public List<ProductCommand> Commands { get; set; } = new List<ProductCommand>();
    }
}
