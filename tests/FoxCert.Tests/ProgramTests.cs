/*
 * Runs the program's entry point in-process with chosen argument lists and checks the console text
 * and the PFX files it produces. Every test goes through Run, which points Console.Out at a
 * StringWriter only while Main executes and returns what was captured. One test also swaps the
 * process PATH and restores it afterwards. The create tests then open the written PFX with the
 * given password to confirm its subject and private key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The tests swap the console and PATH, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoxCert.Tests
{
    /// <summary>
    /// Drives Program.Main as the program is started; the create tests need stubs/ on the PATH.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Restoring the original writer in finally means a throwing Main cannot leave later tests
        /// printing into this test's StringWriter.
        /// </summary>
        private static string Run(params string[] args)
        {
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string output = Run();

            Assert.Contains("OpenSSL detected: OpenSSL", output);
            Assert.Contains("Usage: FoxCert.exe -c dnsName /pwd:password /out:path", output);
        }

        /// <summary>
        /// The first value of each row is the expected message and the rest become args; in the
        /// last row "-c" is the final argument, so no DNS name follows it.
        /// </summary>
        [Theory]
        [InlineData("Invalid argument: /x", "-c", "web.example.test", "/pwd:secret", "/x")]
        [InlineData("Missing required parameters.", "-c", "web.example.test")]
        [InlineData("Missing required parameters.", "/pwd:secret", "-c")]
        public void RefusesUnknownOrMissingArguments(string message, params string[] args)
        {
            string output = Run(args);

            Assert.Contains(message, output);
            Assert.Contains("Usage:", output);
            Assert.DoesNotContain("Certificate created", output);
        }

        [Fact]
        public void StopsWithoutOpenSsl()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // A fresh empty temp directory as the only PATH entry leaves nothing to find on the
            // PATH; finally puts the old value back so later tests still reach stubs/.
            Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory().FullName);
            string output;
            try
            {
                output = Run();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Assert.Contains("This program requires OpenSSL to function properly.", output);
            Assert.DoesNotContain("Usage:", output);
        }

        [Fact]
        public void CreatesPfxAtOutPath()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Certs", "Web.pfx");
            // The Certs folder is created first, unlike in the missing-folder test, so any error
            // here would come from certificate creation.
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            // The apostrophe and space check that such a password survives into the PFX unchanged.
            string output = Run("-c", "web.example.test", "/pwd:It's s3cret", "/out:" + path);

            Assert.Contains($"Certificate created and exported successfully to {path}", output);
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(path, "It's s3cret");
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal("CN=web.example.test", certificate.Subject);
            // Loading with a wrong password must fail, which shows the file is really protected by
            // the given one.
            Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12FromFile(path, "wrong"));
        }

        [Fact]
        public void CreatesDnsNamePfxBesideTheAssemblyWithoutOut()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "default.example.test.pfx");
            // Removing a leftover from an earlier run means File.Exists below proves this run
            // wrote the file.
            File.Delete(path);

            string output = Run("-c", "default.example.test", "/pwd:secret");

            Assert.Contains($"Certificate created and exported successfully to {path}", output);
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void ReportsAnOutFolderThatDoesNotExist()
        {
            // Only the temp directory exists; the "missing" folder is never created.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing", "web.pfx");

            string output = Run("-c", "web.example.test", "/pwd:secret", "/out:" + path);

            Assert.Contains("Error creating certificate:", output);
        }
    }
}
