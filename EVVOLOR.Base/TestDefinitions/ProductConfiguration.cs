using System.Collections.Generic;
using System.Linq;

namespace EVVOLOR.Base.Tests
{
    /// <summary>
    /// A product's configuration file: its roles, each with the commands (tests) a worker of that
    /// role runs.
    /// </summary>
    public class ProductConfiguration
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public List<ProductRole> Roles { get; set; } = new List<ProductRole>();

        /// <summary>
        /// Returns the problems that keep the configuration from being used, empty when there are
        /// none.
        /// </summary>
        public List<string> Validate()
        {
            var errors = new List<string>();
            foreach (var role in Roles)
            {
                foreach (var command in role.Commands)
                {
                    var test = BaseTestHelper.FindTest(command);
                    if (test == null)
                    {
                        errors.Add($"The command \"{command.Execute}\" of the role \"{role.Name}\" names no known test.");
                    }
                    test?.Dispose();
                }
            }
            // Roles are picked by name ignoring case and surrounding white space, so they are told
            // apart the same way.
            foreach (var name in Roles.GroupBy(r => r.Name?.ToLower().Trim()).Where(g => g.Count() > 1).Select(g => g.Key))
            {
                errors.Add($"The role name \"{name}\" is used more than once.");
            }
            return errors;
        }
    }
}
