/*
 * Stores campaign saves as JSON files in per-slot folders under a save root, with slot 0 as the
 * autosave folder and slots 1 through 3 as numbered folders. Saving normalizes a copy of the
 * campaign and wraps the serialized document in an envelope carrying its SHA-256 checksum. It then
 * writes the envelope to a temporary file, reads it back to verify it, and swaps it in as
 * current.json while the old file becomes previous.json. Loading tries current.json, falls back to
 * previous.json, and runs every loaded document through schema migrations and normalization before
 * returning it. Slot inspection and deletion reuse the same path helpers and slot check.
 */
namespace TopDownActionRPG.GameSave {
    public sealed class CampaignSaveRepository {
        /// <summary>
        /// Saves with a lower schema version are upgraded by MigrateAndNormalize, while a higher
        /// one makes the load fail.
        /// </summary>
        public const int CurrentSchemaVersion = 70;
        public const int AutosaveSlot = 0;
        public const int MinimumSlot = 1;
        public const int MaximumSlot = 3;
        private readonly string saveRoot;

        /// <summary>
        /// A null, empty or whitespace root falls back to the default root resolved from Unity's
        /// persistent data path and the process command-line arguments.
        /// </summary>
        public CampaignSaveRepository(string customSaveRoot = null) {
            saveRoot = string.IsNullOrWhiteSpace(customSaveRoot)
                ? SnapshotBuildIdentity.ResolveDefaultSaveRoot(
                    UnityEngine.Application.persistentDataPath, System.Environment.GetCommandLineArgs())
                : customSaveRoot;
        }

        public string SaveRoot => saveRoot;

        /// <summary>
        /// Returns false and fills error instead of throwing, and also logs the failure, including
        /// an invalid slot. previousMetadata, when given, keeps the save's id and creation time
        /// across overwrites.
        /// </summary>
        public bool TrySave(int slot, TopDownActionRPG.Campaign.CampaignState campaign,
            string sceneName, double playTimeSeconds, CampaignSaveMetadata previousMetadata,
            out CampaignSaveDocument savedDocument, out string error) {
            savedDocument = null;
            error = string.Empty;
            try {
                ValidateSlot(slot);
                // Captures regional world-map data into the campaign before the clone, so the
                // saved copy includes it. A null campaign passes null here.
                TopDownActionRPG.WorldMap.RegionalCampaign.Capture(campaign?.worldMap);
                // Later steps read only this normalized clone, so the caller's campaign object is
                // never serialized directly.
                TopDownActionRPG.Campaign.CampaignState normalized = CampaignSaveValidator.CloneAndNormalize(campaign);
                long nowUnix = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // saveId and createdUtc carry over from previousMetadata only when usable (a
                // non-blank id, a positive time). Otherwise a new 32-character hex GUID and the
                // current time are used. Play time is clamped to at least 0 and the day to at
                // least 1.
                CampaignSaveMetadata metadata = new CampaignSaveMetadata {
                    schemaVersion = CurrentSchemaVersion,
                    sandboxMode = normalized.sandboxMode,
                    slot = slot,
                    saveId = previousMetadata != null && !string.IsNullOrWhiteSpace(previousMetadata.saveId)
                        ? previousMetadata.saveId : System.Guid.NewGuid().ToString("N"),
                    campaignId = normalized.campaignId,
                    stateRevision = normalized.revision,
                    createdUtc = previousMetadata != null && previousMetadata.createdUtc > 0
                        ? previousMetadata.createdUtc : nowUnix,
                    updatedUtc = nowUnix,
                    playTimeSeconds = System.Math.Max(0, playTimeSeconds),
                    gameVersion = UnityEngine.Application.version ?? string.Empty,
                    sceneName = sceneName ?? string.Empty,
                    currentDay = System.Math.Max(1, normalized.settlement?.day ?? 1)
                };
                // checksum stays empty while the payload is serialized, so the stored hash covers
                // the document with an empty checksum field.
                CampaignSaveDocument document = new CampaignSaveDocument {
                    metadata = metadata,
                    campaign = normalized,
                    settings = GameSettingsState.Capture(),
                    checksum = string.Empty
                };
                string payload = UnityEngine.JsonUtility.ToJson(document);
                string checksum = ComputeChecksum(payload);
                // Set only after serialization, so the returned document carries the hash without
                // changing the payload the hash was computed from.
                document.checksum = checksum;
                CampaignSaveEnvelope envelope = new CampaignSaveEnvelope {
                    payload = payload,
                    checksum = checksum
                };
                // The envelope is pretty-printed, but the payload inside it stays a single compact
                // JSON string, which is what the checksum covers.
                string json = UnityEngine.JsonUtility.ToJson(envelope, true);

                string slotDirectory = GetSlotDirectory(slot);
                string currentPath = GetCurrentPath(slot);
                string previousPath = GetPreviousPath(slot);
                string temporaryPath = GetTemporaryPath(slot);
                System.IO.Directory.CreateDirectory(slotDirectory);

                // The new save goes to current.tmp first, so a failed write or verification leaves
                // current.json and previous.json untouched.
                WriteTextDurably(temporaryPath, json);
                // Reading back through the same loader proves the bytes on disk parse and match
                // their checksum before anything is replaced.
                if (!TryReadDocument(temporaryPath, out CampaignSaveDocument roundTrip, out string verificationError)) {
                    throw new System.IO.InvalidDataException(
                        "The temporary save could not be verified: " + verificationError);
                }
                if (roundTrip.metadata.stateRevision != normalized.revision) {
                    throw new System.IO.InvalidDataException(
                        "The temporary save revision did not match the requested revision.");
                }
                // Only after verification does the old current file become the backup and the
                // temporary file become current.
                ReplaceCurrentFile(temporaryPath, currentPath, previousPath);
                savedDocument = document;
                return true;
            } catch (System.Exception exception) {
                error = exception.Message;
                UnityEngine.Debug.LogError($"Campaign save failed: {exception}");
                return false;
            }
        }

        /// <summary>
        /// loadedBackup is true when current.json failed and previous.json was used. In that case
        /// error holds an explanatory message even though the result is true.
        /// </summary>
        public bool TryLoad(int slot, out CampaignSaveDocument document,
            out bool loadedBackup, out string error) {
            document = null;
            loadedBackup = false;
            error = string.Empty;
            try {
                ValidateSlot(slot);
                string currentPath = GetCurrentPath(slot);
                if (TryReadDocument(currentPath, out document, out error)) {
                    // Migration can throw, for example on a schema newer than
                    // CurrentSchemaVersion. The outer catch then returns false without trying the
                    // backup.
                    MigrateAndNormalize(document);
                    return true;
                }

                string currentError = error;
                string previousPath = GetPreviousPath(slot);
                if (TryReadDocument(previousPath, out document, out string backupError)) {
                    loadedBackup = true;
                    error = string.IsNullOrWhiteSpace(currentError)
                        ? "Loaded the previous save backup."
                        : "The current save was invalid (" + currentError + "). Loaded the previous backup.";
                    MigrateAndNormalize(document);
                    return true;
                }

                // When neither file exists, the two read errors are replaced by a plain no-save
                // message.
                error = System.IO.File.Exists(currentPath) || System.IO.File.Exists(previousPath)
                    ? "Current save: " + currentError + " Backup: " + backupError
                    : "No save exists in this slot.";
                document = null;
                return false;
            } catch (System.Exception exception) {
                error = exception.Message;
                document = null;
                return false;
            }
        }

        /// <summary>
        /// Unlike TryLoad, an out-of-range slot throws here, because ValidateSlot runs outside any
        /// catch. A slot is present but not valid when files exist and both fail to load or
        /// migrate. Snow cover reads 0 when no document loaded.
        /// </summary>
        public CampaignSaveSlotInfo InspectSlot(int slot) {
            ValidateSlot(slot);
            bool present = System.IO.File.Exists(GetCurrentPath(slot))
                || System.IO.File.Exists(GetPreviousPath(slot));
            bool valid = TryLoad(slot, out CampaignSaveDocument document, out _, out string error);
            return new CampaignSaveSlotInfo(
                slot, present, valid, document?.metadata, error,
                document?.campaign?.weather?.snowCover ?? 0f);
        }

        /// <summary>
        /// Removes the whole slot folder recursively, including current, backup and any leftover
        /// temporary file. A missing folder is a no-op.
        /// </summary>
        public void DeleteSlot(int slot) {
            ValidateSlot(slot);
            string slotDirectory = GetSlotDirectory(slot);
            if (System.IO.Directory.Exists(slotDirectory)) {
                System.IO.Directory.Delete(slotDirectory, true);
            }
        }

        /// <summary>
        /// Slot 0 maps to the autosave folder, and other slots get a two-digit name, so slot 3
        /// becomes slot_03.
        /// </summary>
        private string GetSlotDirectory(int slot) {
            return slot == AutosaveSlot
                ? System.IO.Path.Combine(saveRoot, "autosave")
                : System.IO.Path.Combine(saveRoot, $"slot_{slot:00}");
        }

        private string GetCurrentPath(int slot) =>
            System.IO.Path.Combine(GetSlotDirectory(slot), "current.json");

        private string GetPreviousPath(int slot) =>
            System.IO.Path.Combine(GetSlotDirectory(slot), "previous.json");

        private string GetTemporaryPath(int slot) =>
            System.IO.Path.Combine(GetSlotDirectory(slot), "current.tmp");

        /// <summary>
        /// Checks run in order: the file exists, the envelope has a payload and checksum, the
        /// checksum matches the payload, and the payload has metadata and campaign. Each failure
        /// returns false with a short reason, and parse or IO exceptions return their message
        /// instead.
        /// </summary>
        private static bool TryReadDocument(string path, out CampaignSaveDocument document, out string error) {
            document = null;
            error = string.Empty;
            if (!System.IO.File.Exists(path)) {
                error = "File does not exist.";
                return false;
            }
            try {
                string text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                CampaignSaveEnvelope envelope = UnityEngine.JsonUtility.FromJson<CampaignSaveEnvelope>(text);
                if (envelope == null || string.IsNullOrWhiteSpace(envelope.payload)
                    || string.IsNullOrWhiteSpace(envelope.checksum)) {
                    error = "Save envelope is incomplete.";
                    return false;
                }
                string computed = ComputeChecksum(envelope.payload);
                // Case is ignored, so a checksum written in uppercase hex still matches the
                // lowercase value ComputeChecksum produces.
                if (!string.Equals(envelope.checksum, computed, System.StringComparison.OrdinalIgnoreCase)) {
                    error = "Checksum validation failed.";
                    document = null;
                    return false;
                }
                document = UnityEngine.JsonUtility.FromJson<CampaignSaveDocument>(envelope.payload);
                if (document?.metadata == null || document.campaign == null) {
                    error = "Save payload is incomplete.";
                    document = null;
                    return false;
                }
                // The payload's own checksum field was serialized empty, so the envelope's value
                // is copied in.
                document.checksum = envelope.checksum;
                return true;
            } catch (System.Exception exception) {
                error = exception.Message;
                document = null;
                return false;
            }
        }

        /// <summary>
        /// Steps test the local version captured at entry, so stamping schemaVersion to current
        /// midway does not stop later steps from running. Steps run in the order written, not
        /// strictly by version number. Settings normalization and the final population and campaign
        /// normalization run for every save.
        /// </summary>
        private static void MigrateAndNormalize(CampaignSaveDocument document) {
            int version = document.metadata.schemaVersion;
            // A missing or non-positive version is treated as 1, so every legacy step applies.
            if (version <= 0) version = 1;
            if (version > CurrentSchemaVersion) {
                throw new System.IO.InvalidDataException(
                    $"Save schema {version} is newer than supported schema {CurrentSchemaVersion}.");
            }
            document.settings = GameSettingsState.NormalizeOrCapture(document.settings);
            if (version < 3) {
                TopDownActionRPG.Campaign.SettlementState settlement = document.campaign?.settlement;
                // Times from 6:00 up to 7:59 move to 8:00. For example, 7:30 becomes 8:00, while
                // 5:45 and 8:15 stay as they are.
                if (settlement != null && settlement.hour >= 6 && settlement.hour < 8) {
                    settlement.hour = 8;
                    settlement.minute = 0;
                }
            }
            if (version < 5 && document.campaign != null) {
                TopDownActionRPG.Campaign.CampaignEquipmentService.MigrateLegacyCampaign(
                    document.campaign, true);
            }
            if (version < 6 && document.campaign != null) {
                TopDownActionRPG.Campaign.CampaignState campaign = document.campaign;
                // secure_food is added as completed with rewards granted only if recruit_villager
                // was completed and no secure_food entry exists, so repeating this adds no
                // duplicate.
                bool recruitCompleted = campaign.tasks != null && campaign.tasks.Exists(task =>
                    task != null && task.taskId == "recruit_villager"
                    && task.completed);
                if (recruitCompleted) {
                    if (!campaign.tasks.Exists(task =>
                        task != null && task.taskId == "secure_food")) {
                        campaign.tasks.Add(new TopDownActionRPG.Campaign.CampaignTaskProgressState {
                            taskId = "secure_food",
                            completed = true,
                            rewardsGranted = true
                        });
                    }
                    TopDownActionRPG.Settlement.SettlementSeasons.StartAfterSettlement(campaign);
                }
            }
            if (version < 13 && document.campaign?.placedBuildings != null) {
                foreach (TopDownActionRPG.Campaign.PlacedBuildingState building in document.campaign.placedBuildings) {
                    // Only buildings still upgrading with no recorded paid costs are filled in.
                    // Other building ids keep a null list.
                    if (building == null || !building.upgrading || building.improvementPaidCosts != null)
                        continue;
                    if (building.buildingId == "building_wooden_cottage")
                        building.improvementPaidCosts = new System.Collections.Generic.List<TopDownActionRPG.Campaign.CampaignItemState> {
                            new TopDownActionRPG.Campaign.CampaignItemState("resource_wood", 8),
                            new TopDownActionRPG.Campaign.CampaignItemState("resource_stone", 16)
                        };
                    else if (building.buildingId == "building_dining_hall")
                        building.improvementPaidCosts = new System.Collections.Generic.List<TopDownActionRPG.Campaign.CampaignItemState> {
                            new TopDownActionRPG.Campaign.CampaignItemState("resource_wood", 16),
                            new TopDownActionRPG.Campaign.CampaignItemState("resource_stone", 8)
                        };
                }
            }
            if (version < 23) {
                TopDownActionRPG.Campaign.SettlementState settlement = document.campaign?.settlement;
                if (settlement != null && settlement.seasonStartDay > 0) {
                    int start = System.Math.Max(0, settlement.day - settlement.seasonStartDay);
                    // Worked example: day 40 and season start 5 give start 35 and rebased 1*16 +
                    // 3/2 = 17, so the offset is 17 - 35 = -18. The offset is never positive,
                    // because the rebased value never exceeds start.
                    int rebasedElapsed = start / 32 * 16 + start % 32 / 2;
                    settlement.seasonElapsedOffset = rebasedElapsed - start;
                }
            }
            if (version < 8) {
                TopDownActionRPG.Settlement.SettlementHeating.MigrateLegacy(document.campaign?.settlement);
            }
            if (version < 27)
                TopDownActionRPG.Settlement.HouseholdLiving.Migrate(document.campaign);
            if (version < 49)
                HouseholdFoodSaveMigration.Migrate(document.campaign);
            if (version < 53)
                TopDownActionRPG.Settlement.SettlementSeasons.MigrateFourDayCalendar(document.campaign?.settlement);
            document.metadata.schemaVersion = CurrentSchemaVersion;
            if (version < 14)
                TopDownActionRPG.Settlement.SettlementResearch.MigrateLegacyIronworking(document.campaign);
            if (version < 46)
                ResearchProgressionSaveMigration.Migrate(document.campaign);
            // These two normalizations run on every load, regardless of version.
            PopulationSaveMigration.Normalize(document.campaign);
            CampaignSaveValidator.NormalizeInPlace(document.campaign);
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes, written as 64 lowercase hex characters. A null payload
        /// hashes as an empty string.
        /// </summary>
        private static string ComputeChecksum(string payload) {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(payload ?? string.Empty);
            using (System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create()) {
                byte[] hash = digest.ComputeHash(bytes);
                System.Text.StringBuilder builder = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte value in hash) builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        private static void WriteTextDurably(string path, string contents) {
            // UTF8Encoding(false) writes no byte-order mark. FileMode.Create truncates a leftover
            // temporary file, and Flush(true) asks the OS to push the data to disk before the file
            // is verified and swapped in.
            byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(contents);
            using (System.IO.FileStream stream = new System.IO.FileStream(
                path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }

        private static void ReplaceCurrentFile(string temporaryPath, string currentPath, string previousPath) {
            // On a first save there is nothing to back up, so the temporary file is renamed and no
            // previous.json is created.
            if (!System.IO.File.Exists(currentPath)) {
                System.IO.File.Move(temporaryPath, currentPath);
                return;
            }
            try {
                // File.Replace swaps the files and keeps the old current as previous.json. Passing
                // true lets it proceed when file attributes cannot be merged.
                System.IO.File.Replace(temporaryPath, currentPath, previousPath, true);
            } catch (System.PlatformNotSupportedException) {
                // When File.Replace is unsupported or fails with an IO error, the same end state
                // is reached with separate copy, delete and move calls.
                ReplaceWithPortableFallback(temporaryPath, currentPath, previousPath);
            } catch (System.IO.IOException) {
                ReplaceWithPortableFallback(temporaryPath, currentPath, previousPath);
            }
        }

        private static void ReplaceWithPortableFallback(string temporaryPath, string currentPath, string previousPath) {
            // Copying rather than moving keeps current.json in place until the backup exists. The
            // delete is needed because two-argument File.Move does not overwrite, and a load
            // between delete and move would fall back to previous.json.
            System.IO.File.Copy(currentPath, previousPath, true);
            System.IO.File.Delete(currentPath);
            System.IO.File.Move(temporaryPath, currentPath);
        }

        /// <summary>
        /// Accepts 0 through 3 inclusive, so the autosave slot passes. Anything else throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static void ValidateSlot(int slot) {
            if (slot < AutosaveSlot || slot > MaximumSlot) {
                throw new System.ArgumentOutOfRangeException(
                    nameof(slot), $"Save slot must be between {AutosaveSlot} and {MaximumSlot}.");
            }
        }
    }
}
