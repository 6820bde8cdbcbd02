using System;
using Meltavex.Common.Configuration;
using Meltavex.Instrumentation;
using RabbitMQ.InstallationSupport;
using RabbitMQ.InstallationSupport.Shell;
using Xunit;

namespace Meltavex.Tests.Database
{
    public class RabbitMqShellTests
    {
        private class BinCommand : ShellCommand
        {
            public BinCommand(string file) { BaseFolder = "/bin"; ExecutionFile = file; }
        }

        // A secret argument reaches the process as its value, while a failing command's exception shows only its mask.
        [Fact]
        public void Shell_PassesSecretsButMasksThemInErrors()
        {
            Current.DefaultInit(false);
            var secret = new SecretArgument { Value = "hunter2" };

            var echoed = Current.Shell.TryRun(new BinCommand("echo"), "user", secret);
            Assert.Equal(0, echoed.ExitCode);
            Assert.Equal("user hunter2", echoed.Output.Trim());

            var error = Assert.Throws<Exception>(() => Current.Shell.Run(new BinCommand("false"), "user", secret));
            Assert.Equal(1, error.Data["ExitCode"]);
            Assert.Equal("user " + secret.DisplayText, error.Data["Arguments"]);

            // An argument holding a blank reaches the process whole.
            Assert.Equal(0, Current.Shell.TryRun(new BinCommand("test"), "a b").ExitCode);

            // A command still running when its timeout ends is killed and reported as failed.
            Assert.NotEqual(0, Current.Shell.TryRun(new BinCommand("sleep"), TimeSpan.FromSeconds(1), "30").ExitCode);
        }

        // Settings: the shared Erlang cookie is kept in the site settings; the default vhost is named after the site code.
        [Fact]
        public void Settings_KeepCookieAndNameVhostAfterSite()
        {
            var site = new ProductSettings("Database").Site;
            var company = new CompanySettings().Ubiquitous;
            string code = company.Exists("Site Code") ? CompanySettings.SiteCode : null;
            try
            {
                ((IRabbitMqSettings)new RabbitMqSettings()).ErlangCookie = "COOKIE42";
                CompanySettings.SiteCode = " AB1 ";
                IRabbitMqSettings settings = new RabbitMqSettings();
                Assert.Equal("COOKIE42", settings.ErlangCookie);
                Assert.Equal("Meltavex_ab1", settings.DefaultMeltavexVhost);
            }
            finally
            {
                site.DeleteSetting("RabbitMQ Shared Erlang Cookie");
                if (code == null) company.DeleteSetting("Site Code"); else CompanySettings.SiteCode = code;
            }
        }
    }
}
