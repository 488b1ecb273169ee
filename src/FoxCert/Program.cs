/*
 * Creates a self-signed certificate for a DNS name and exports it, protected by a password, to a
 * .pfx file by running PowerShell. Start first requires that an openssl executable runs. It then
 * parses the switches, fills in a default output path and hands off to CreateCertificate. That
 * method runs two PowerShell processes in turn: the first creates the certificate in the local
 * machine store and prints its thumbprint, and the second finds the certificate by that thumbprint
 * and exports it. Every value put into the scripts passes through EscapeForPowerShell, and each
 * script is passed Base64-encoded through EncodeCommand.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace FoxCert
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(args);
        }

        /// <summary>
        /// Returns early, after printing help or a message, when OpenSSL is missing, there are no
        /// arguments, a switch is unknown, or the name or password is missing. Nothing is created
        /// in those cases.
        /// </summary>
        public static void Start(string[] args)
        {
            if (!CheckOpenSSL())
            {
                Console.WriteLine("This program requires OpenSSL to function properly.");
                Console.WriteLine("Please install OpenSSL and try again.");
                return;
            }

            if (args.Length == 0)
            {
                ShowHelp();
                return;
            }

            string dnsName = "";
            string password = "";
            string outputPath = "";

            for (int i = 0; i < args.Length; i++)
            {
                // Only switch matching uses this lowercased copy; the password and output path
                // values are cut from the original argument so their case is kept.
                string currentArg = args[i].ToLower();
                
                // If a switch is repeated, the later value overwrites the earlier one.
                if (currentArg == "-c" || currentArg == "--create")
                {
                    // A trailing -c with no value is skipped and leaves dnsName empty, so the
                    // required-parameter check below rejects it.
                    if (i + 1 < args.Length)
                    {
                        dnsName = args[i + 1];
                        i++;
                    }
                }
                else if (currentArg.StartsWith("/pwd:"))
                {
                    // Substring(5) drops the five-character prefix, so /PWD:Secret gives Secret. A
                    // bare /pwd: yields an empty password, which is later rejected as missing.
                    password = args[i].Substring(5);
                }
                else if (currentArg.StartsWith("/out:"))
                {
                    outputPath = args[i].Substring(5);
                }
                else
                {
                    Console.WriteLine($"Invalid argument: {currentArg}");
                    ShowHelp();
                    return;
                }
            }

            if (string.IsNullOrEmpty(dnsName) || string.IsNullOrEmpty(password))
            {
                Console.WriteLine("Missing required parameters.");
                ShowHelp();
                return;
            }

            if (string.IsNullOrEmpty(outputPath))
            {
                // The default path sits beside the running assembly and is named after the DNS
                // name, so example.local becomes example.local.pfx in that directory.
                outputPath = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    dnsName + ".pfx"
                );
            }

            CreateCertificate(dnsName, password, outputPath);
        }

        private static void CreateCertificate(string dnsName, string password, string path)
        {
            try
            {
                // The certificate goes into the local machine's My store, valid for one year.
                // Piping through Select-Object makes the process print only the thumbprint, which
                // is read back below as the whole output.
                string keygenCommand = $"New-SelfSignedCertificate -DnsName '{EscapeForPowerShell(dnsName)}' -CertStoreLocation 'cert:\\\\LocalMachine\\\\My' -NotAfter (Get-Date).AddYears(1) -KeyUsage KeyEncipherment,DigitalSignature -KeySpec KeyExchange | Select-Object -ExpandProperty Thumbprint";
                
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -EncodedCommand {EncodeCommand(keygenCommand)}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process { StartInfo = startInfo };
                process.Start();

                // Stderr is read asynchronously while stdout is read synchronously, so a full
                // stderr pipe cannot stall the child while this thread waits on stdout.
                var errorReader = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorReader.Result;
                process.WaitForExit();

                // A nonzero exit becomes an exception carrying the stderr text, which the catch
                // below reports.
                if (process.ExitCode != 0)
                {
                    throw new Exception($"Error creating certificate: {error}");
                }

                
                // Trim removes the newline PowerShell appends after the thumbprint.
                string thumbprint = output.Trim();
                
                if (string.IsNullOrEmpty(thumbprint))
                {
                    throw new Exception($"Failed to extract the certificate thumbprint. Output was: {output}");
                }


                // The password goes into the script as text and is turned into a SecureString
                // inside PowerShell for Export-PfxCertificate.
                string exportCommand = $"Export-PfxCertificate -Cert (Get-Item Cert:\\\\LocalMachine\\\\My\\\\{EscapeForPowerShell(thumbprint)}) -FilePath '{EscapeForPowerShell(path)}' -Password (ConvertTo-SecureString -String '{EscapeForPowerShell(password)}' -Force -AsPlainText)";
                
                // The earlier startInfo is reused and only Arguments changes, so the second
                // process keeps the same redirection and hidden-window settings.
                startInfo.Arguments = $"-NoProfile -EncodedCommand {EncodeCommand(exportCommand)}";
                using var exportProcess = new System.Diagnostics.Process { StartInfo = startInfo };
                exportProcess.Start();

                errorReader = exportProcess.StandardError.ReadToEndAsync();
                output = exportProcess.StandardOutput.ReadToEnd();
                error = errorReader.Result;
                exportProcess.WaitForExit();

                if (exportProcess.ExitCode != 0)
                {
                    throw new Exception($"Error exporting certificate: {error}");
                }

                Console.WriteLine($"Certificate created and exported successfully to {path}");
            }
            catch (Exception ex)
            {
                // Failures from either step are only printed here. The method returns normally, so
                // Start cannot tell success from failure.
                Console.WriteLine($"Error creating certificate: {ex.Message}");
            }
        }

        /// <summary>
        /// Doubles each single quote, including the typographic variants PowerShell also treats as
        /// quotes, so the value stays inside a single-quoted literal: O'Brien becomes O''Brien.
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeForPowerShell(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                builder.Append(ch);
                if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Produces the form -EncodedCommand expects, Base64 of UTF-16LE bytes (Encoding.Unicode),
        /// which avoids command-line quoting of the script text.
        /// </summary>
        private static string EncodeCommand(string command)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
        }

        /// <summary>
        /// Returns the first run of 40 hex digits, the length of a SHA-1 thumbprint in hex, and
        /// echoes it to the console. Returns null when no such run exists.
        /// </summary>
        private static string ExtractThumbprint(string output)
        {
            Match match = Regex.Match(output, @"[A-Fa-f0-9]{40}");
            if (match.Success)
            {
                Console.WriteLine($"Found thumbprint: {match.Value}");
                return match.Value;
            }
            return null;
        }

        /// <summary>
        /// True only when `openssl version` starts and exits with code 0. If launching fails, for
        /// example when the executable is not on PATH, the catch below returns false.
        /// </summary>
        private static bool CheckOpenSSL()
        {
            try
            {
                Console.WriteLine("Checking OpenSSL version...");
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "openssl",
                    Arguments = "version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using var process = new System.Diagnostics.Process { StartInfo = startInfo };
                process.Start();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    Console.WriteLine($"OpenSSL detected: {output.Trim()}");
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                Console.WriteLine("OpenSSL is not installer or not found in PATH");
                Console.WriteLine("Please install OpenSSL and add it to your system PATH");
                Console.WriteLine("You can download it from https://slproweb.com/products/Win32OpenSSL.html");
                return false;
            }
        }

        /// <summary>
        /// Both -c and /pwd: are required by Start, while /out: may be omitted.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine("Usage: FoxCert.exe -c dnsName /pwd:password /out:path");
            Console.WriteLine("  -c or --create: a self-signed certificated");
            Console.WriteLine("  /pwd:password: password for the certificate");
            Console.WriteLine("  /out:path: output path for the certificate file (optional, defaults to .pfx)");
        }
    }
}
