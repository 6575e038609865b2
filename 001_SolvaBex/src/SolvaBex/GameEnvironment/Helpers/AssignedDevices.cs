/*
 * Keeps a set of named profiles, each mapping body slots (head, arms, legs, chest, waist, feet,
 * tracking origin, two controllers, plus a set of floating devices) to device IDs, with one
 * profile active at a time. A zero ID means the slot is empty. deviceRolesCache is the reverse map
 * from device ID to role for the active profile: GetDeviceRole reads it, and
 * UnassignDevice_Internal uses it to find which slot to clear. Public mutators take lock(this),
 * change the active profile, then save through gameEnvironmentHandler.SaveDefinition and call
 * DoAssignedDevicesChangedWork to notify other subsystems. Until LoadProfiles or SetProfile runs,
 * the active profile is an unnamed empty one.
 */
using CyviTor.GameEnvironment.ClassDefinitions;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static SolvaBex.GameEnvironment.Helpers.AssignedDevices.AssignedDevicesProfile;

namespace SolvaBex.GameEnvironment.Helpers
{
    public partial class AssignedDevices
    {
        /// <summary>
        /// Stored as a byte. Unassigned and SteamVRNoChange have no slot field in the profile.
        /// GetDeviceRole returns Unassigned for any ID that is not in the cache.
        /// </summary>
        public enum AssignedDeviceRole : byte { Head, LeftArm, RightArm, LeftLeg, RightLeg, Chest, Waist, LeftFoot, RightFoot, Floating, TrackingOrigin, Unassigned, SteamVRNoChange, LeftController, RightController };

        /// <summary>
        /// LoadProfiles replaces this with the caller's list object, and SaveProfilesToSetupFile
        /// hands the same object back out. Profile lookups compare names with exact, case-sensitive
        /// equality.
        /// </summary>
        List<AssignedDevicesProfile> profiles = new List<AssignedDevicesProfile>();
        /// <summary>
        /// After SetProfile this refers to an entry of profiles, so slot edits made through it
        /// change that stored profile directly.
        /// </summary>
        AssignedDevicesProfile currentProfile = new AssignedDevicesProfile();

        /// <summary>
        /// Covers only the active profile. It is rebuilt by RecreateDeviceRoleCache and patched by
        /// AssignDevice_Internal and UnassignDevice_Internal. Being concurrent lets GetDeviceRole
        /// read it without taking the lock.
        /// </summary>
        readonly ConcurrentDictionary<uint, AssignedDeviceRole> deviceRolesCache = new ConcurrentDictionary<uint, AssignedDeviceRole>();

        /// <summary>
        /// Order matters here: install the list, prune the profiles that fail verification, then
        /// activate one profile. That profile is profileToSet if given, else the first survivor,
        /// else "Default", which SetProfile creates when missing. skipSaving is passed so that
        /// loading does not write the definition back. The nested lock(this) in SetProfile
        /// re-enters the same monitor, so the change notification runs while this lock is still
        /// held.
        /// </summary>
        public void LoadProfiles(List<AssignedDevicesProfile> profiles, string profileToSet = null)
        {
            lock (this)
            {
                this.profiles = profiles;
                if (this.profiles == null)
                {
                    this.profiles = new List<AssignedDevicesProfile>();
                }

                // Remove any invalid profiles
                foreach (AssignedDevicesProfile profile in this.profiles.ToList())
                {
                    // VerifyProfile also edits the profile in place, so unknown device IDs are
                    // zeroed even in profiles that are kept. The loop walks a ToList copy because
                    // removing from the list during its own foreach would throw.
                    if (!VerifyProfile(profile))
                    {
                        // This branch runs only when the name is null or empty, so the logged name
                        // is blank.
                        CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} is invalid. Removing it.");
                        this.profiles.Remove(profile);
                    }
                }

                // Pick the profile to activate, falling back to the first one or a default one
                if (string.IsNullOrEmpty(profileToSet))
                {
                    if (this.profiles.Count > 0)
                    {
                        SetProfile(this.profiles[0].editableSettings.name, true);
                    }
                    else
                    {
                        SetProfile("Default", true);
                    }
                }
                else
                {
                    SetProfile(profileToSet, true);
                }
            }
        }


        /// <summary>
        /// Zeroes every single-device slot whose nonzero ID gameEnvironmentHandler does not know,
        /// and removes unknown IDs from floating, which it does without logging. It returns false
        /// only when the name is null or empty. Example: with head = 7 and no device 7 known, a
        /// warning is logged, head becomes 0, and a named profile still returns true. The "!= 0"
        /// test keeps empty slots from producing warnings.
        /// </summary>
        bool VerifyProfile(AssignedDevicesProfile profile)
        {
            // Make sure device existcs, or reset
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.head, out _) && profile.head != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid head device. Removing it.");
                profile.head = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.leftArm, out _) && profile.leftArm != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid left arm device. Removing it.");
                profile.leftArm = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.rightArm, out _) && profile.rightArm != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid right arm device. Removing it.");
                profile.rightArm = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.leftLeg, out _) && profile.leftLeg != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid left leg device. Removing it.");
                profile.leftLeg = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.rightLeg, out _) && profile.rightLeg != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid right leg device. Removing it.");
                profile.rightLeg = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.chest, out _) && profile.chest != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid chest device. Removing it.");
                profile.chest = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.waist, out _) && profile.waist != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid stomach device. Removing it.");
                profile.waist = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.leftFoot, out _) && profile.leftFoot != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid left foot device. Removing it.");
                profile.leftFoot = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.rightFoot, out _) && profile.rightFoot != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid right foot device. Removing it.");
                profile.rightFoot = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.trackingOrigin, out _) && profile.trackingOrigin != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid right tracking origin. Removing it.");
                profile.trackingOrigin = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.controllerLeft, out _) && profile.controllerLeft != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid left controller device. Removing it.");
                profile.controllerLeft = 0;
            }
            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(profile.controllerRight, out _) && profile.controllerRight != 0)
            {
                CyviTor.MasterLogger.Warn($"Profile {profile.editableSettings.name} has invalid right controller device. Removing it.");
                profile.controllerRight = 0;
            }
            profile.floating.RemoveWhere(deviceID =>
            {
                return !CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out _);
            });


            if (string.IsNullOrEmpty(profile.editableSettings.name))
            {
                return false;
            }

            return true;
        }



        /// <summary>
        /// Stores a reference to the live profiles list, not a copy, plus the active name. Both are
        /// read under the lock so that they come from the same state.
        /// </summary>
        public void SaveProfilesToSetupFile(SetupDefinition setupDefinition)
        {
            lock (this)
            {
                setupDefinition.profiles = profiles;
                setupDefinition.currentProfileName = currentProfile.editableSettings.name;
            }
        }

        /// <summary>
        /// The lock is taken on the first MoveNext and held between items. It is released only when
        /// enumeration finishes or the enumerator is disposed.
        /// </summary>
        public IEnumerator<string> GetProfileNames()
        {
            lock (this)
            {
                foreach (AssignedDevicesProfile profile in profiles)
                {
                    yield return profile.editableSettings.name;
                }
            }
        }

        /// <summary>
        /// Throws on a null or empty name. An unknown name creates and appends a new profile, so
        /// SetProfile never fails because of a missing profile. After switching, the role cache is
        /// rebuilt under the lock. Saving is skipped when skipSaving is set, but
        /// DoAssignedDevicesChangedWork always runs.
        /// </summary>
        public void SetProfile(string profileName, bool skipSaving = false)
        {
            if (string.IsNullOrEmpty(profileName))
            {
                throw new ArgumentException("Profile name can not be null or empty");
            }

            lock (this)
            {
                AssignedDevicesProfile profile = profiles.Find(p => p.editableSettings.name == profileName);
                if (profile == null)
                {
                    profile = new AssignedDevicesProfile();
                    profile.editableSettings.name = profileName;
                    // New profiles start in DOF6, not the EditableSettings default of DOF6PLUS.
                    profile.editableSettings.trackingMode = EditableSettings.ProfileWorkingMode.DOF6;
                    profile.editableSettings.selectedHMDModel = "none";
                    profiles.Add(profile);
                }

                currentProfile = profile;
                RecreateDeviceRoleCache();
            }

            if (!skipSaving)
            {
                CyviTor.StaticData.gameEnvironmentHandler.SaveDefinition();
            }

            DoAssignedDevicesChangedWork();
        }

        /// <summary>
        /// Clears the cache and refills it from the active profile's nonzero slots, then from
        /// floating. When one ID sits in several slots, the later write wins. Example: head = 5 and
        /// floating contains 5 leaves cache[5] = Floating.
        /// </summary>
        public void RecreateDeviceRoleCache()
        {
            lock (this)
            {
                deviceRolesCache.Clear();
                if (currentProfile.head != 0)
                {
                    deviceRolesCache[currentProfile.head] = AssignedDeviceRole.Head;
                }
                if (currentProfile.leftArm != 0)
                {
                    deviceRolesCache[currentProfile.leftArm] = AssignedDeviceRole.LeftArm;
                }
                if (currentProfile.rightArm != 0)
                {
                    deviceRolesCache[currentProfile.rightArm] = AssignedDeviceRole.RightArm;
                }
                if (currentProfile.leftLeg != 0)
                {
                    deviceRolesCache[currentProfile.leftLeg] = AssignedDeviceRole.LeftLeg;
                }
                if (currentProfile.rightLeg != 0)
                {
                    deviceRolesCache[currentProfile.rightLeg] = AssignedDeviceRole.RightLeg;
                }
                if (currentProfile.chest != 0)
                {
                    deviceRolesCache[currentProfile.chest] = AssignedDeviceRole.Chest;
                }
                if (currentProfile.waist != 0)
                {
                    deviceRolesCache[currentProfile.waist] = AssignedDeviceRole.Waist;
                }
                if (currentProfile.leftFoot != 0)
                {
                    deviceRolesCache[currentProfile.leftFoot] = AssignedDeviceRole.LeftFoot;
                }
                if (currentProfile.rightFoot != 0)
                {
                    deviceRolesCache[currentProfile.rightFoot] = AssignedDeviceRole.RightFoot;
                }
                if (currentProfile.trackingOrigin != 0)
                {
                    deviceRolesCache[currentProfile.trackingOrigin] = AssignedDeviceRole.TrackingOrigin;
                }
                if (currentProfile.controllerLeft != 0)
                {
                    deviceRolesCache[currentProfile.controllerLeft] = AssignedDeviceRole.LeftController;
                }
                if (currentProfile.controllerRight != 0)
                {
                    deviceRolesCache[currentProfile.controllerRight] = AssignedDeviceRole.RightController;
                }
                foreach (uint floatingDevice in currentProfile.floating)
                {
                    deviceRolesCache[floatingDevice] = AssignedDeviceRole.Floating;
                }
            }
        }

        /// <summary>
        /// Throws if the device is unknown. UnassignDevice_Internal first removes the device from
        /// any slot it holds. AssignDevice_Internal then evicts the slot's current occupant.
        /// Example: device 9 is LeftArm and device 4 is Head; assigning 9 to Head sets leftArm = 0
        /// and head = 0, drops 9 and 4 from the cache, then sets head = 9 and cache[9] = Head.
        /// Saving and notification happen after the lock is released.
        /// </summary>
        public void AssignDevice(uint deviceID, AssignedDeviceRole role)
        {
            CyviTor.MasterLogger.Info($"Assigning device {deviceID} to role {role}", funcName: nameof(AssignDevice));
            lock (this)
            {
                if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(deviceID, out GameEnvironmentDevice device))
                {
                    throw new ArgumentException("Device ID not found in game environment");
                }

                UnassignDevice_Internal(deviceID);
                AssignDevice_Internal(deviceID, role);

                CyviTor.MasterLogger.Info($"Assigned device {device.deviceID} to role {role}", funcName: nameof(AssignDevice));
            }

            CyviTor.StaticData.gameEnvironmentHandler.SaveDefinition();
            DoAssignedDevicesChangedWork();
        }



        /// <summary>
        /// Lock-free read of the cache. Any ID not assigned in the active profile gives Unassigned.
        /// </summary>
        public AssignedDeviceRole GetDeviceRole(uint deviceID)
        {
            if (deviceRolesCache.TryGetValue(deviceID, out AssignedDeviceRole role))
            {
                return role;
            }

            return AssignedDeviceRole.Unassigned;
        }

        /// <summary>
        /// Saves and notifies even when the device had no role, because the result of
        /// UnassignDevice_Internal only controls the log line.
        /// </summary>
        public void UnassignDevice(uint deviceID)
        {
            CyviTor.MasterLogger.Info($"Unassigning device {deviceID}", funcName: nameof(UnassignDevice));

            lock (this)
            {
                if (UnassignDevice_Internal(deviceID))
                {
                    CyviTor.MasterLogger.Info($"Unassigned device {deviceID}", funcName: nameof(UnassignDevice));
                }
            }

            CyviTor.StaticData.gameEnvironmentHandler.SaveDefinition();
            DoAssignedDevicesChangedWork();
        }


        /// <summary>
        /// The caller must hold the lock. For a single-device role, the previous occupant is
        /// removed through the cache before the slot is overwritten. Floating has no eviction, so
        /// any number of devices can share it. Roles with no case here leave every slot unchanged,
        /// but the cache entry below is still written.
        /// </summary>
        void AssignDevice_Internal(uint deviceID, AssignedDeviceRole role)
        {
            switch (role)
            {
                case AssignedDeviceRole.Head:
                    UnassignDevice_Internal(currentProfile.head);
                    currentProfile.head = deviceID;
                    break;
                case AssignedDeviceRole.LeftArm:
                    UnassignDevice_Internal(currentProfile.leftArm);
                    currentProfile.leftArm = deviceID;
                    break;
                case AssignedDeviceRole.RightArm:
                    UnassignDevice_Internal(currentProfile.rightArm);
                    currentProfile.rightArm = deviceID;
                    break;
                case AssignedDeviceRole.LeftLeg:
                    UnassignDevice_Internal(currentProfile.leftLeg);
                    currentProfile.leftLeg = deviceID;
                    break;
                case AssignedDeviceRole.RightLeg:
                    UnassignDevice_Internal(currentProfile.rightLeg);
                    currentProfile.rightLeg = deviceID;
                    break;
                case AssignedDeviceRole.Chest:
                    UnassignDevice_Internal(currentProfile.chest);
                    currentProfile.chest = deviceID;
                    break;
                case AssignedDeviceRole.Waist:
                    UnassignDevice_Internal(currentProfile.waist);
                    currentProfile.waist = deviceID;
                    break;
                case AssignedDeviceRole.LeftFoot:
                    UnassignDevice_Internal(currentProfile.leftFoot);
                    currentProfile.leftFoot = deviceID;
                    break;
                case AssignedDeviceRole.RightFoot:
                    UnassignDevice_Internal(currentProfile.rightFoot);
                    currentProfile.rightFoot = deviceID;
                    break;
                case AssignedDeviceRole.TrackingOrigin:
                    UnassignDevice_Internal(currentProfile.trackingOrigin);
                    currentProfile.trackingOrigin = deviceID;
                    break;
                case AssignedDeviceRole.Floating:
                    currentProfile.floating.Add(deviceID);
                    break;
                case AssignedDeviceRole.LeftController:
                    UnassignDevice_Internal(currentProfile.controllerLeft);
                    currentProfile.controllerLeft = deviceID;
                    break;
                case AssignedDeviceRole.RightController:
                    UnassignDevice_Internal(currentProfile.controllerRight);
                    currentProfile.controllerRight = deviceID;
                    break;
            }

            deviceRolesCache[deviceID] = role;
        }

        /// <summary>
        /// Finds the slot through the cache rather than by scanning the profile, so it relies on
        /// the cache matching the profile. An ID absent from the cache changes nothing and returns
        /// false. Otherwise it zeroes that slot, or removes the ID from floating, drops the cache
        /// entry and returns true. The caller must hold the lock.
        /// </summary>
        bool UnassignDevice_Internal(uint deviceID)
        {
            if (deviceRolesCache.TryGetValue(deviceID, out AssignedDeviceRole role))
            {
                switch (role)
                {
                    case AssignedDeviceRole.Head:
                        currentProfile.head = 0;
                        break;
                    case AssignedDeviceRole.LeftArm:
                        currentProfile.leftArm = 0;
                        break;
                    case AssignedDeviceRole.RightArm:
                        currentProfile.rightArm = 0;
                        break;
                    case AssignedDeviceRole.LeftLeg:
                        currentProfile.leftLeg = 0;
                        break;
                    case AssignedDeviceRole.RightLeg:
                        currentProfile.rightLeg = 0;
                        break;
                    case AssignedDeviceRole.Chest:
                        currentProfile.chest = 0;
                        break;
                    case AssignedDeviceRole.Waist:
                        currentProfile.waist = 0;
                        break;
                    case AssignedDeviceRole.LeftFoot:
                        currentProfile.leftFoot = 0;
                        break;
                    case AssignedDeviceRole.RightFoot:
                        currentProfile.rightFoot = 0;
                        break;
                    case AssignedDeviceRole.TrackingOrigin:
                        currentProfile.trackingOrigin = 0;
                        break;
                    case AssignedDeviceRole.Floating:
                        currentProfile.floating.Remove(deviceID);
                        break;
                    case AssignedDeviceRole.LeftController:
                        currentProfile.controllerLeft = 0;
                        break;
                    case AssignedDeviceRole.RightController:
                        currentProfile.controllerRight = 0;
                        break;
                }

                deviceRolesCache.Remove(deviceID, out _);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Read without the lock. It returns null before any profile has been activated.
        /// </summary>
        public string GetCurrentProfileName()
        {
            return currentProfile.editableSettings.name;
        }

        /// <summary>
        /// Throws if no profile has this name. When the deleted profile was active, the first
        /// remaining profile is activated, or "Default" is created if none remain. That activation
        /// notifies listeners but does not save, so a single save follows outside the lock.
        /// Deleting an inactive profile does not notify.
        /// </summary>
        public void DeleteProfile(string profileName)
        {
            lock (this)
            {
                AssignedDevicesProfile profile = profiles.Find(p => p.editableSettings.name == profileName);
                if (profile != null)
                {
                    profiles.Remove(profile);
                    if (currentProfile.editableSettings.name == profileName)
                    {
                        if (profiles.Count > 0)
                        {
                            SetProfile(profiles[0].editableSettings.name, true);
                        }
                        else
                        {
                            SetProfile("Default", true);
                        }
                    }
                }
                else
                {
                    throw new ArgumentException("Profile not found");
                }
            }

            CyviTor.StaticData.gameEnvironmentHandler.SaveDefinition();
        }

        /// <summary>
        /// Reads the slot without the lock. Floating, Unassigned and SteamVRNoChange fall to the
        /// default case and give 0 and false. For the other roles the result is true exactly when
        /// the slot is nonzero; whether the device still exists is not checked.
        /// </summary>
        public bool TryGetSingleDeviceFromRole(AssignedDeviceRole role, out uint deviceID)
        {
            switch (role)
            {
                case AssignedDeviceRole.Head:
                    deviceID = currentProfile.head;
                    break;
                case AssignedDeviceRole.LeftArm:
                    deviceID = currentProfile.leftArm;
                    break;
                case AssignedDeviceRole.RightArm:
                    deviceID = currentProfile.rightArm;
                    break;
                case AssignedDeviceRole.LeftLeg:
                    deviceID = currentProfile.leftLeg;
                    break;
                case AssignedDeviceRole.RightLeg:
                    deviceID = currentProfile.rightLeg;
                    break;
                case AssignedDeviceRole.LeftFoot:
                    deviceID = currentProfile.leftFoot;
                    break;
                case AssignedDeviceRole.RightFoot:
                    deviceID = currentProfile.rightFoot;
                    break;
                case AssignedDeviceRole.Chest:
                    deviceID = currentProfile.chest;
                    break;
                case AssignedDeviceRole.Waist:
                    deviceID = currentProfile.waist;
                    break;
                case AssignedDeviceRole.TrackingOrigin:
                    deviceID = currentProfile.trackingOrigin;
                    break;
                case AssignedDeviceRole.LeftController:
                    deviceID = currentProfile.controllerLeft;
                    break;
                case AssignedDeviceRole.RightController:
                    deviceID = currentProfile.controllerRight;
                    break;
                default:
                    deviceID = 0;
                    break;
            }
            return deviceID != 0;
        }

        /// <summary>
        /// Counts cache entries, so each floating device counts separately, and an ID held in two
        /// slots counts once.
        /// </summary>
        internal int GetAssignedDevicesCount()
        {
            lock (this)
            {
                return deviceRolesCache.Count;
            }
        }

        /// <summary>
        /// As with GetProfileNames, the lock is held from the first MoveNext until enumeration ends
        /// or the enumerator is disposed.
        /// </summary>
        internal IEnumerable<uint> GetAssignedDevices()
        {
            lock (this)
            {
                foreach (uint deviceID in deviceRolesCache.Keys)
                {
                    yield return deviceID;
                }
            }
        }

        #region Current Profile Stuff

        /// <summary>
        /// Returns the active profile's settings object itself, without the lock, so changes made
        /// to it by the caller alter the active profile.
        /// </summary>
        public AssignedDevicesProfile.EditableSettings GetActiveProfileEditableSettings()
        {
            return currentProfile.editableSettings;
        }

        /// <summary>
        /// Validates first and then applies. The JSON is deserialized into a throwaway object to
        /// reject a null result and to catch a rename that collides with another profile; keeping
        /// the same name is allowed. PopulateObject then overlays the JSON onto the live settings,
        /// so fields the JSON omits keep their values. If the JSON omits name, the test name is
        /// null, matches no surviving profile, and the current name is left unchanged. Afterwards,
        /// slots the new mode does not use are cleared. Unlike the other mutators, this one saves
        /// and notifies while still holding the lock.
        /// </summary>
        public void SetActiveProfileEditableSettings(string jsonString)
        {
            lock (this)
            {
                // JsonConvert returns null for the literal JSON "null" and throws on malformed
                // JSON, so both cases abort before anything changes.
                AssignedDevicesProfile.EditableSettings testEditableSettings = JsonConvert.DeserializeObject<AssignedDevicesProfile.EditableSettings>(jsonString);
                if (testEditableSettings == null)
                {
                    throw new ArgumentException("Invalid JSON string");
                }

                if (testEditableSettings.name != currentProfile.editableSettings.name && profiles.Any(p => p.editableSettings.name == testEditableSettings.name))
                {
                    throw new ArgumentException("Profile name already exists");
                }

                // Update the current profile with the new editable settings
                JsonConvert.PopulateObject(jsonString, currentProfile.editableSettings);

                // Un-assign the trackers not needed for the current profile.
                if (currentProfile.editableSettings.trackingMode == EditableSettings.ProfileWorkingMode.TOF)
                {
                    // TOF mode drops only the two foot slots.
                    if (currentProfile.leftFoot != 0)
                    {
                        UnassignDevice_Internal(currentProfile.leftFoot);
                    }
                    if (currentProfile.rightFoot != 0)
                    {
                        UnassignDevice_Internal(currentProfile.rightFoot);
                    }
                }

                // DIY mode clears every body slot and both controllers, keeping only
                // trackingOrigin and the floating set. Every other mode clears trackingOrigin
                // instead.
                if (currentProfile.editableSettings.trackingMode == EditableSettings.ProfileWorkingMode.DIY)
                {
                    if (currentProfile.head != 0)
                    {
                        UnassignDevice_Internal(currentProfile.head);
                    }
                    if (currentProfile.leftArm != 0)
                    {
                        UnassignDevice_Internal(currentProfile.leftArm);
                    }
                    if (currentProfile.rightArm != 0)
                    {
                        UnassignDevice_Internal(currentProfile.rightArm);
                    }
                    if (currentProfile.leftLeg != 0)
                    {
                        UnassignDevice_Internal(currentProfile.leftLeg);
                    }
                    if (currentProfile.rightLeg != 0)
                    {
                        UnassignDevice_Internal(currentProfile.rightLeg);
                    }
                    if (currentProfile.chest != 0)
                    {
                        UnassignDevice_Internal(currentProfile.chest);
                    }
                    if (currentProfile.waist != 0)
                    {
                        UnassignDevice_Internal(currentProfile.waist);
                    }
                    if (currentProfile.leftFoot != 0)
                    {
                        UnassignDevice_Internal(currentProfile.leftFoot);
                    }
                    if (currentProfile.rightFoot != 0)
                    {
                        UnassignDevice_Internal(currentProfile.rightFoot);
                    }
                    if (currentProfile.controllerLeft != 0)
                    {
                        UnassignDevice_Internal(currentProfile.controllerLeft);
                    }
                    if (currentProfile.controllerRight != 0)
                    {
                        UnassignDevice_Internal(currentProfile.controllerRight);
                    }
                }
                else
                {
                    if (currentProfile.trackingOrigin != 0)
                    {
                        UnassignDevice_Internal(currentProfile.trackingOrigin);
                    }
                }

                CyviTor.StaticData.gameEnvironmentHandler.SaveDefinition();
                DoAssignedDevicesChangedWork();
            }
        }

        /// <summary>
        /// Called after each change, and it runs even when nothing changed. In order, it tells the
        /// OpenVR driver handler, rewrites tracker screen labels, tells the tracking coordinator,
        /// refreshes automatic adapter IDs and then the SteamVR models, tells the OSC handler, and
        /// finally calls AssignedRoleMaybeChanged on every device.
        /// </summary>
        public void DoAssignedDevicesChangedWork()
        {
            CyviTor.StaticData.localOpenVRDriverHandler.AssignedDevicesChanged();
            UpdateDeviceScreenContentsBasedOnEquippedSlot();
            CyviTor.StaticData.gameEnvironmentHandler.trackingCoordinator.AssignedDevicesChanged();
            AdaptersHandler.UpdateAutomaticAdapterIDs();
            AdaptersHandler.UpdateSteamVRModelsIfNeccessary();
            CyviTor.StaticData.oscHandler.OnAssignedDevicesChanged();

            foreach (GameEnvironmentDevice device in CyviTor.StaticData.gameEnvironmentHandler.GetAllDevices())
            {
                device.AssignedRoleMaybeChanged();
            }
        }

        /// <summary>
        /// Does nothing unless the automatic screen-text setting is on. Each single-device slot
        /// whose ID the handler knows gets a fixed short label. Floating devices and slots with
        /// unknown IDs get no label.
        /// </summary>
        void UpdateDeviceScreenContentsBasedOnEquippedSlot()
        {
            if (!CyviTor.StaticData.gameEnvironmentHandler.gameEnvironmentSettings.automaticallyModifyTrackerScreenTextBasedOnSlot)
            {
                return;
            }
            // Update the trackers to display what they're tracking
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.head, out GameEnvironmentDevice device))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device, "HMD");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.leftArm, out GameEnvironmentDevice device2))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device2, "< ARM");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.rightArm, out GameEnvironmentDevice device3))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device3, "ARM >");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.leftLeg, out GameEnvironmentDevice device4))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device4, "< LEG");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.rightLeg, out GameEnvironmentDevice device5))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device5, "LEG >");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.chest, out GameEnvironmentDevice device6))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device6, "CHEST");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.waist, out GameEnvironmentDevice device7))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device7, "WAIST");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.leftFoot, out GameEnvironmentDevice device8))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device8, "<FOOT");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.rightFoot, out GameEnvironmentDevice device9))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device9, "FOOT>");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.trackingOrigin, out GameEnvironmentDevice device10))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device10, "ORIGIN");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.controllerLeft, out GameEnvironmentDevice device11))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device11, "<CONT");
            }
            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.controllerRight, out GameEnvironmentDevice device12))
            {
                ChangeDeviceTextScreenIfNeccessaryDelayed(device12, "CONT>");
            }
        }

        /// <summary>
        /// The write is skipped only when the device is Connected and already shows this text. A
        /// device that is not connected always gets the change queued, to be applied when possible.
        /// The text is sent JSON-serialized, so HMD goes out as a quoted JSON string.
        /// </summary>
        void ChangeDeviceTextScreenIfNeccessaryDelayed(GameEnvironmentDevice device, string newText)
        {
            if (device.Status == GameEnvironmentDevice.DeviceStatus.Connected)
            {
                if (device.commonRoleHandler.screenText?.Value == newText)
                {
                    return; // No need to change the text
                }
            }
            CyviTor.StaticData.gameEnvironmentHandler.deviceSettingsHandler.ModifyRemoteSettingJSONAsyncWhenPossible(device.commonRoleHandler.screenText.GetSubscriptionInfo(), JsonConvert.SerializeObject(newText));
        }

        /// <summary>
        /// Locked read of the active profile's power mode.
        /// </summary>
        public EditableSettings.ProfilePowerMode GetCurrentProfilePowerMode()
        {
            lock (this)
            {
                return currentProfile.editableSettings.powerMode;
            }
        }

        public EditableSettings.ProfileWorkingMode GetCurrentProfileWorkingMode()
        {
            lock (this)
            {
                return currentProfile.editableSettings.trackingMode;
            }
        }

        /// <summary>
        /// ResetAll runs before the lock, and every flag is then recomputed from the active
        /// profile. HMD and waist warnings apply in all modes except DIY. DOF6 and DOF6PLUS also
        /// check the HMD adapter and the VRChat settings. DOF6PLUS checks each assigned foot for a
        /// leg tracker and a loaded calibration. DIY checks for a tracking origin and for at least
        /// one TX device.
        /// </summary>
        public void UpdateSetupWarnings(CyviTor.AdminSystem.AdminEndpointServer.HomeUISetupWarnings setupWarnings)
        {
            setupWarnings.ResetAll();

            lock (this)
            {
                setupWarnings.PromptSteamVRDriverInstall = !CyviTor.StaticData.localOpenVRDriverHandler.isSteamVRDriverInstalled;

                if (currentProfile.head == 0 && currentProfile.editableSettings.trackingMode != EditableSettings.ProfileWorkingMode.DIY)
                {
                    setupWarnings.HMDtrackerNotFound = true;
                }

                if (currentProfile.waist == 0 && currentProfile.editableSettings.trackingMode != EditableSettings.ProfileWorkingMode.DIY)
                {
                    setupWarnings.WaistTrackerNotFound = true;
                }

                if (currentProfile.editableSettings.trackingMode == EditableSettings.ProfileWorkingMode.DOF6 || currentProfile.editableSettings.trackingMode == EditableSettings.ProfileWorkingMode.DOF6PLUS)
                {
                    // The missing-adapter warning applies only when the head slot holds a device
                    // that currently exists and the HMD model is still "none".
                    if (currentProfile.head != 0 && CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.head, out _))
                    {
                        if (currentProfile.editableSettings.selectedHMDModel == "none")
                        {
                            setupWarnings.NoHMDAdapterSelected = true;
                        }
                    }

                    if (CyviTor.StaticData.vrChatIntegration.AreSettingsInitialized())
                    {
                        if (!CyviTor.StaticData.vrChatIntegration.AreSettingsCorrect())
                        {
                            setupWarnings.VRChatSettingsNeedUpdate = true;
                            setupWarnings.VRChatSettingsToFix = CyviTor.StaticData.vrChatIntegration.GetIncorrectSettingsList();
                        }

                        // A restart is flagged only when the game is running and a restart is
                        // pending.
                        setupWarnings.VRChatRestartNeeded = CyviTor.StaticData.vrChatIntegration.IsGameRunning() && CyviTor.StaticData.vrChatIntegration.IsRestartPending();
                    }
                    else
                    {
                        setupWarnings.cantFindVRChatSettings = true;
                    }
                }

                switch (currentProfile.editableSettings.trackingMode)
                {
                    case EditableSettings.ProfileWorkingMode.DOF6PLUS:
                        // Foot checks run only for assigned feet. Either foot lacking its leg
                        // tracker sets the shared knee flag.
                        if (currentProfile.leftFoot != 0)
                        {
                            if (currentProfile.leftLeg == 0)
                            {
                                setupWarnings.dof6plusMissingKneeTracker = true;
                            }
                            // The "!= true" test counts a missing device, a null handler, a null
                            // tracking system or a false result all as having no calibration.
                            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.leftFoot, out GameEnvironmentDevice device) || device.tracking_RoleHandler?.trackingSystem?.Dof6PlusHasValidCalibrationLoaded() != true)
                            {
                                setupWarnings.LeftLegHasNo6DOFPlusCalibration = true;
                            }
                        }

                        if (currentProfile.rightFoot != 0)
                        {
                            if (currentProfile.rightLeg == 0)
                            {
                                setupWarnings.dof6plusMissingKneeTracker = true;
                            }
                            if (!CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.rightFoot, out GameEnvironmentDevice device) || device.tracking_RoleHandler?.trackingSystem?.Dof6PlusHasValidCalibrationLoaded() != true)
                            {
                                setupWarnings.RightLegHasNo6DOFPlusCalibration = true;
                            }
                        }
                        break;

                    case EditableSettings.ProfileWorkingMode.DIY:
                        if (currentProfile.trackingOrigin == 0)
                        {
                            setupWarnings.DIYneedsTrackingOrigin = true;
                        }

                        // Becomes true if the tracking origin or any floating device is of type
                        // TX. The loop stops at the first TX it finds.
                        bool hasRightTrackerIntentSetToTX = false;
                        if (currentProfile.trackingOrigin != 0 && CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(currentProfile.trackingOrigin, out var originDevice) && originDevice.deviceType == CalnoNor.DeviceType.TX)
                        {
                            hasRightTrackerIntentSetToTX = true;
                        }

                        foreach (uint floatingDevice in currentProfile.floating)
                        {
                            if (CyviTor.StaticData.gameEnvironmentHandler.TryGetDeviceByID(floatingDevice, out var device2) && device2.deviceType == CalnoNor.DeviceType.TX)
                            {
                                hasRightTrackerIntentSetToTX = true;
                                break;
                            }
                        }
                        if (!hasRightTrackerIntentSetToTX)
                        {
                            setupWarnings.DIYatLeastOneTX = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Locked read. It returns "none" unless an HMD adapter has been chosen.
        /// </summary>
        public string GetCurrentProfileHMDAdapterID()
        {
            lock (this)
            {
                return currentProfile.editableSettings.selectedHMDModel;
            }
        }

        /// <summary>
        /// Locked read. It defaults to "none", as does the right-controller adapter below.
        /// </summary>
        public string GetCurrentProfileLeftControllerAdapterID()
        {
            lock (this)
            {
                return currentProfile.editableSettings.selectedLeftControllerAdapterID;
            }
        }

        public string GetCurrentProfileRightControllerAdapterID()
        {
            lock (this)
            {
                return currentProfile.editableSettings.selectedRightControllerAdapterID;
            }
        }

        #endregion Current Profile Stuff
    }
}
