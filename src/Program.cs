/*
 * Runs the whole transfer job from a console entry point: it prints a banner, then lets a
 * disposable service process every active control-table entry. An exception that escapes
 * ProcessAllTransfers is printed with its stack trace and ends the process with exit code 1.
 */
using System;
using ALLERIO;

namespace ALLERIO
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Oracle to PostgreSQL Data Transfer Tool");
            Console.WriteLine("=====================================");
            Console.WriteLine();

            try
            {
                // The using block disposes the service, and with it the Oracle helper's held
                // connection, even when ProcessAllTransfers throws.
                using (var transferService = new DataTransferService())
                {
                    // Process all data transfers using control table configuration
                    transferService.ProcessAllTransfers();
                }
                
                Console.WriteLine();
                Console.WriteLine("Data transfer process completed successfully!");
            }
            catch (Exception ex)
            {
                Console.WriteLine();
                Console.WriteLine($"Fatal error: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                
                // Exit with error code
                Environment.Exit(1);
            }
            
            // Environment.Exit in the catch ends the process, so these lines run only after a
            // successful run.
            Console.WriteLine();
            Console.WriteLine("Press any key to exit...");
        }
    }
}
