// Stand-in for the studio's configuration library RSG.Base.Configuration, which no registry
// serves: only the members ManagedSync calls. The project's root is the current directory,
// since the tool is started inside the p4 workspace.
using System;
using System.IO;

namespace RSG.Base.Configuration
{
    /// <summary>
    /// The configuration of the studio's tools.
    /// </summary>
    public interface IConfig
    {
        IProjectConfig Project { get; }
    }

    /// <summary>
    /// The configuration of the current project.
    /// </summary>
    public interface IProjectConfig
    {
        /// <summary>
        /// The root of the project's p4 workspace.
        /// </summary>
        String Root { get; }
    }

    /// <summary>
    /// Creates the configuration.
    /// </summary>
    public static class ConfigFactory
    {
        #region Public Functions

        public static IConfig CreateConfig()
        {
            return new Config();
        }

        #endregion // Public Functions

        #region Config Class

        private class Config : IConfig, IProjectConfig
        {
            public IProjectConfig Project
            {
                get { return this; }
            }

            public String Root
            {
                get { return Directory.GetCurrentDirectory(); }
            }
        }

        #endregion // Config Class
    }
} // RSG.Base.Configuration namespace
