/*
 * Removes one orphaned Office uninstall registration, but only after backing it up and checking
 * repeatedly that the orphan condition still holds. RemoveAsync takes a fresh snapshot from the
 * environment and checks that the registration is unchanged and passes
 * OfficeCleanupSafety.CanCleanOrphan. It then reads the registry image and saves and validates a
 * recovery backup. After a second snapshot re-checks the proof, it logs and deletes. Any failed
 * check returns a non-success OfficeStepResult without touching the registry, while cancellation
 * always propagates to the caller.
 */
using QuaveMex.App.Services.OfficeCleanup;

namespace QuaveMex.App.Services.OfficeCleanup
{
    public sealed class OfficeOrphanCleanup : IOfficeOrphanCleanup
    {
        private IOfficeEnvironment environment;
        private IOfficeCleanupLogger logger;
        private string backupDirectory;
        private IOfficeRegistrationAccess access;
        private IOfficeRecoveryBackup backup;

        /// <summary>
        /// The access and backup parameters are optional; when they are null, RemoveAsync builds
        /// the default implementations on each call.
        /// </summary>
        public OfficeOrphanCleanup(IOfficeEnvironment environment, IOfficeCleanupLogger logger, string backupDirectory, IOfficeRegistrationAccess access = null, IOfficeRecoveryBackup backup = null)
        {
            this.environment = environment;
            this.logger = logger;
            this.backupDirectory = backupDirectory;
            this.access = access;
            this.backup = backup;
        }

        public async System.Threading.Tasks.Task<OfficeStepResult> RemoveAsync(OfficeRegistryEntry registration, System.Threading.CancellationToken token)
        {
            OfficeSnapshot snapshot = await environment.CaptureAsync(token);
            
            // Finds the snapshot entry with the same Hive, View and Key and compares it to the
            // caller's entry with the type's != operator. A missing entry (null) also counts as
            // changed, and more than one match makes SingleOrDefault throw before the try block.
            bool registrationChanged = System.Linq.Enumerable.SingleOrDefault(snapshot.Uninstall, (OfficeRegistryEntry registryEntry) => registryEntry.Hive == registration.Hive && registryEntry.View == registration.View && registryEntry.Key == registration.Key) != registration;
            bool orphanProofFailed = registrationChanged || !OfficeCleanupSafety.CanCleanOrphan(registration, snapshot, environment);

            if (orphanProofFailed)
            {
                return new OfficeStepResult(false, false, "Orphan proof no longer holds", false, false);
            }

            IOfficeRegistrationAccess registry = access ?? new OfficeRegistrationAccess();
            IOfficeRecoveryBackup backups = backup ?? new OfficeRecoveryBackup(backupDirectory);

            OfficeRegistryImage image;
            string manifest;
            try
            {
                image = await System.Threading.Tasks.Task<OfficeRegistryImage>.Run(() => registry.Read(registration), token);
                // A null image means there is nothing left to delete, so this is reported as
                // success with no backup written.
                if (image == null)
                {
                    return new OfficeStepResult(true, false, "Registration already absent", false, false);
                }

                manifest = await System.Threading.Tasks.Task<string>.Run(() => backups.Save(image), token);
                
                // The saved manifest must match the in-memory image before any mutation is
                // allowed.
                bool backupValid = backups.Validate(manifest, image);
                if (!backupValid)
                {
                    return new OfficeStepResult(false, false, "Recovery backup validation failed; no mutation", false, false);
                }

                // The backup took time, so the orphan proof is re-evaluated against a new snapshot
                // rather than trusting the first one.
                OfficeSnapshot snapshot2 = await environment.CaptureAsync(token);
                if (!OfficeCleanupSafety.CanCleanOrphan(registration, snapshot2, environment))
                {
                    return new OfficeStepResult(false, false, "Orphan proof changed after backup", false, false);
                }

                // This is the last cancellation point; after it the event is logged and deletion
                // begins.
                token.ThrowIfCancellationRequested();
                
                // Log before deletion
                logger.Write(new OfficeLogEvent(System.Guid.NewGuid().ToString("N"), "OrphanBackup", registration.WindowsInstaller ? "MSI" : "Unknown", registration.DisplayName, registration.Version, registration.View == "Registry32" ? "x86" : "x64", null, "OrphanRegistration", null, "Verified"));
                
                // The backup is validated again inside the same task, and && skips
                // DeleteIfUnchanged entirely when that validation fails.
                bool removed = await System.Threading.Tasks.Task<bool>.Run(() => backups.Validate(manifest, image) && registry.DeleteIfUnchanged(image), token);
                
                logger.Write("OrphanRemoved", removed ? "True" : "False");
                
                return new OfficeStepResult(removed, false, removed ? "Exact orphan removed after verified recovery manifest" : "Registration or backup changed; mutation blocked", false, false);
            }
            catch (System.OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                // Only the exception type name is logged, not its message.
                logger.Write("OrphanBlocked", ex.GetType().Name);
                return new OfficeStepResult(false, false, "Backup/access validation failed; cleanup not confirmed", false, false);
            }
        }
    }
}
