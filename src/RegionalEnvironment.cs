/*
 * Moves ambient sounds, weather followers and water surfaces from a donor scene into the city
 * scene, then switches the host's environment, weather and music settings between a city profile
 * and a region profile. CaptureHost and Capture only record managers and candidate objects.
 * Activate runs once: it validates both sides, snapshots each into a RegionalProfile, adopts the
 * donor objects and calls their lifecycle methods by reflection, then applies the starting side.
 * Update then mirrors the reflection probe each call and switches sides with hysteresis. Owns,
 * AllowStart, AllowAmbience and AllowAmbiencePlay let callers ask whether an adopted script may
 * start or a sound may play.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace OpenCierzo
{
    internal sealed class RegionalEnvironment
    {
        /// <summary>
        /// Binding flags for the private instance members reached by reflection: the lifecycle
        /// methods called through Invoke and the m_bounds field of WaterRender.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Scripts adopted by this class. Admit adds to this set before calling the release
        /// callback, and Owns answers from it.
        /// </summary>
        readonly HashSet<MonoBehaviour> admitted = new HashSet<MonoBehaviour>();
        /// <summary>
        /// Owned scripts whose Start has already been allowed. AllowStart relies on HashSet.Add
        /// returning false for a script it already holds.
        /// </summary>
        readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        /// <summary>
        /// City ambience collected in Activate. These sounds are silenced while the player is
        /// outside.
        /// </summary>
        readonly HashSet<AmbienceSound> citySounds = new HashSet<AmbienceSound>();
        /// <summary>
        /// Donor ambience chosen by path in Capture. These sounds are audible only outside, and
        /// only after Activate.
        /// </summary>
        readonly HashSet<AmbienceSound> regionSounds = new HashSet<AmbienceSound>();
        /// <summary>
        /// Donor water surfaces found by Capture and waiting for Activate, which clears the list
        /// when it finishes.
        /// </summary>
        readonly List<WaterRender> waters = new List<WaterRender>();
        EnvironmentConditions donorConditions, hostConditions;
        WeatherManagerNew donorWeather, hostWeather;
        GlobalAudioManager donorAudio, hostAudio;
        /// <summary>
        /// Both sides' music is read in Activate. Switch writes the current side's pair onto the
        /// host audio manager.
        /// </summary>
        GlobalAudioManager.Sounds cityDayMusic, cityNightMusic, regionDayMusic, regionNightMusic;
        ReflectionProbe outdoorProbe;
        RegionalProfile cityProfile, regionProfile;
        /// <summary>
        /// initialized is set at the end of Activate and gates Update and the ambience rules.
        /// outside records the side currently applied.
        /// </summary>
        bool initialized, outside;
        Action<string> log;
        internal bool Owns(MonoBehaviour script)
        {
            return admitted.Contains(script);
        }
        /// <summary>
        /// Scripts not owned always get true. An owned WaterRender never does, because Activate
        /// enables it itself after writing its bounds. Any other owned script gets true exactly
        /// once: the first call adds it to started, and later calls return false.
        /// </summary>
        internal bool AllowStart(MonoBehaviour script)
        {
            if (!Owns(script)) return true;
            if (script is WaterRender) return false;
            return started.Add(script);
        }
        /// <summary>
        /// A region sound may play only when initialized and outside. A city sound is blocked only
        /// when initialized and outside. Any other sound is always allowed. For example, before
        /// Activate every city sound is allowed and every region sound is refused.
        /// </summary>
        internal bool AllowAmbience(AmbienceSound sound)
        {
            if (regionSounds.Contains(sound)) return initialized && outside;
            return !citySounds.Contains(sound) || !initialized || !outside;
        }
        /// <summary>
        /// Adds the time window on top of AllowAmbience, but only for tracked sounds, using the
        /// host clock. A region sound outside its window is unlocked by UpdateSound but not played.
        /// </summary>
        internal bool AllowAmbiencePlay(AmbienceSound sound)
        {
            if (!AllowAmbience(sound)) return false;
            if (!regionSounds.Contains(sound) && !citySounds.Contains(sound)) return true;
            return RegionalProfile.InTimeWindow(hostConditions.TimeOfDay, sound.StartTime, sound.EndTime);
        }

        // Only inspect the city and remember its existing managers; nothing is
        // created here.
        internal void CaptureHost(Scene city)
        {
            // Inactive children are included. When several matches exist, the last one found
            // overwrites the earlier ones.
            foreach (var root in city.GetRootGameObjects())
            {
                foreach (var script in root.GetComponentsInChildren<EnvironmentConditions>(true))
                    hostConditions = script;
                foreach (var script in root.GetComponentsInChildren<WeatherManagerNew>(true))
                    hostWeather = script;
                foreach (var script in root.GetComponentsInChildren<GlobalAudioManager>(true))
                    hostAudio = script;
            }
            // Fall back to the singletons when the scene holds no managers.
            if (!hostConditions) hostConditions = EnvironmentConditions.Instance;
            if (!hostWeather) hostWeather = WeatherManagerNew.Instance;
            if (!hostAudio) hostAudio = Global.AudioManager;
            // Throws if any of the three host managers is still missing after the singleton
            // fallback.
            RequireManagers(false);
        }
        /// <summary>
        /// Gathers every missing manager into one message instead of stopping at the first. Passing
        /// donor adds the three donor checks, which Activate needs.
        /// </summary>
        void RequireManagers(bool donor)
        {
            var missing = new List<string>();
            if (!hostConditions) missing.Add("town environment");
            if (!hostWeather) missing.Add("town weather");
            if (!hostAudio) missing.Add("town audio");
            if (donor && !donorConditions) missing.Add("outdoor environment data");
            if (donor && !donorWeather) missing.Add("outdoor weather data");
            if (donor && !donorAudio) missing.Add("outdoor audio data");
            if (missing.Count != 0)
                throw new InvalidOperationException("Regional environment managers are missing: " + string.Join(", ", missing.ToArray()) + ".");
        }
        /// <summary>
        /// Points the three global singletons at the host managers. This validates first, so the
        /// singletons are never set to a missing manager.
        /// </summary>
        void RestoreHostAuthority()
        {
            RequireManagers(false);
            EnvironmentConditions.Instance = hostConditions;
            WeatherManagerNew.Instance = hostWeather;
            Global.AudioManager = hostAudio;
        }
        /// <summary>
        /// Records the donor managers (last match wins), an enabled and active reflection probe,
        /// region ambience selected by path, and active water. Host authority is restored only when
        /// all three host managers are already known.
        /// </summary>
        internal void Capture(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var script in root.GetComponentsInChildren<EnvironmentConditions>(true))
                {
                    donorConditions = script;
                    // Only an enabled probe in an active hierarchy is kept. A later
                    // EnvironmentConditions with a usable probe replaces it.
                    if (script.ReflectProbe && script.ReflectProbe.enabled && script.ReflectProbe.gameObject.activeInHierarchy)
                        outdoorProbe = script.ReflectProbe;
                }
                foreach (var script in root.GetComponentsInChildren<WeatherManagerNew>(true)) donorWeather = script;
                foreach (var script in root.GetComponentsInChildren<GlobalAudioManager>(true)) donorAudio = script;
                foreach (var sound in root.GetComponentsInChildren<AmbienceSound>(true))
                {
                    // Disabled or inactive sounds never enter regionSounds, so they are never
                    // adopted or switched.
                    if (!sound.enabled || !sound.gameObject.activeInHierarchy) continue;
                    var path = OutdoorEnvironment.PathOf(sound.transform);
                    // Only the Chersonese global ambience and selected zones
                    // belong to this transition.
                    if (path.StartsWith("Chersonese_Ambiance/GlobalAmbience/", StringComparison.Ordinal) ||
                        sound is AmbienceZone && (path == "Chersonese_Ambiance/Zones/WaterZone" || path == "Chersonese_Ambiance/Zones/WoodCrackleZone"))
                        regionSounds.Add(sound);
                }
                foreach (var water in root.GetComponentsInChildren<WaterRender>(true))
                    if (water.enabled && water.gameObject.activeInHierarchy) waters.Add(water);
            }
            // Keep the singletons pointing at the captured town rather than
            // whichever manager the last loader left.
            if (hostConditions && hostWeather && hostAudio) RestoreHostAuthority();
        }
        /// <summary>
        /// The script is added before release runs, so Owns is already true for it inside the
        /// callback.
        /// </summary>
        void Admit(MonoBehaviour script, Action<MonoBehaviour> release)
        {
            admitted.Add(script);
            release(script);
        }
        /// <summary>
        /// Looks the method up on the given type rather than on the target's runtime type, so a
        /// derived target still reaches the named type's private method. A missing method throws
        /// instead of being skipped.
        /// </summary>
        static void Invoke(MonoBehaviour target, Type type, string method)
        {
            var info = type.GetMethod(method, Private);
            if (info == null) throw new MissingMethodException(type.Name, method);
            info.Invoke(target, null);
        }
        /// <summary>
        /// Detaches the object to the root while keeping its world position, because Unity only
        /// moves root objects between scenes. The object is then moved and activated.
        /// </summary>
        static void Adopt(Component c, Scene city)
        {
            c.transform.SetParent(null, true);
            SceneManager.MoveGameObjectToScene(c.gameObject, city);
            c.gameObject.SetActive(true);
        }
        /// <summary>
        /// A null or already owned sound is skipped, so a sound that is both a region sound and an
        /// effect's sound starts once. The order is: admit, adopt, Awake, enable, then Start.
        /// </summary>
        void StartSound(SoundPlayer sound, Scene city, Action<MonoBehaviour> release)
        {
            if (!sound || Owns(sound)) return;
            Admit(sound, release);
            Adopt(sound, city);
            Invoke(sound, typeof(SoundPlayer), "Awake");
            sound.enabled = true;
            Invoke(sound, typeof(SoundPlayer), "Start");
        }
        internal void Activate(Scene city, float gateDistance, Action<MonoBehaviour> release, Action<string> report)
        {
            // A second call does nothing, so adoption and counting happen only once.
            if (initialized) return;
            // This late chance closes the load-time/singleton race.
            if (!hostConditions || !hostWeather || !hostAudio) CaptureHost(city);
            log = report;
            // From here on the donor managers are required too, not just the host ones.
            RequireManagers(true);
            RestoreHostAuthority();
            // Music is read before the first Switch overwrites the host fields. Otherwise the
            // city's own values would be lost.
            cityDayMusic = hostAudio.AmbienceMusic;
            cityNightMusic = hostAudio.AmbienceNightMusic;
            regionDayMusic = donorAudio.AmbienceMusic;
            regionNightMusic = donorAudio.AmbienceNightMusic;
            // Only the day track is required. The region's night music may be none.
            if (regionDayMusic == GlobalAudioManager.Sounds.none) throw new InvalidOperationException("Outdoor background music is missing.");
            cityProfile = new RegionalProfile(hostConditions, hostWeather);
            regionProfile = new RegionalProfile(donorConditions, donorWeather);
            // Throws unless both calendars line up index by index.
            cityProfile.ValidateCompatible(regionProfile);
            // City sounds are collected only now, limited to enabled, active emitters under the
            // city's global ambience path.
            foreach (var root in city.GetRootGameObjects())
            {
                foreach (var sound in root.GetComponentsInChildren<AmbienceSound>(true))
                {
                    if (!sound.enabled || !sound.gameObject.activeInHierarchy ||
                        !OutdoorEnvironment.PathOf(sound.transform).StartsWith("Cierzo_Ambiance/GlobalAmbience/", StringComparison.Ordinal)) continue;
                    citySounds.Add(sound);
                }
            }
            foreach (var sound in regionSounds) StartSound(sound, city, release);
            // Precipitation followers own their sounds and ground splash
            // particles. Start them, then leave them stopped.
            int effectCount = 0;
            foreach (var effect in regionProfile.Effects())
            {
                StartSound(effect.Sound, city, release);
                // Only the follower is adopted. Its splash children move with it and are admitted
                // and started in place.
                Admit(effect, release);
                Adopt(effect, city);
                Invoke(effect, typeof(WeatherFollowCharacter), "Start");
                foreach (var splash in effect.GetComponentsInChildren<GroundSplashParticles>(true))
                {
                    Admit(splash, release);
                    Invoke(splash, typeof(GroundSplashParticles), "Start");
                    splash.enabled = true;
                }
                effect.enabled = true;
                // Enabled but left idle. Switch stops the followers of the side being left and
                // never starts any.
                effect.Stop();
                effectCount++;
            }
            // Start each visible donor water surface with its own material and
            // precomputed reflection bounds.
            int waterCount = 0;
            foreach (var water in waters)
            {
                var renderer = water.GetComponent<Renderer>();
                // A disabled or inactive renderer is skipped, so that surface is not admitted and
                // not counted.
                if (!renderer || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (!renderer.sharedMaterial) throw new InvalidOperationException("Water material is missing.");
                // Give the surface its own material instance so WaterRender
                // cannot mutate a shared asset.
                renderer.sharedMaterial = OwnedAssets.Keep(new Material(renderer.sharedMaterial));
                var bounds = water.BoundsColliders ?? new BoxCollider[0];
                var boxes = new Bounds[bounds.Length];
                for (int i = 0; i < bounds.Length; i++)
                {
                    if (!bounds[i]) throw new InvalidOperationException("Water reflection bounds are missing.");
                    var collider = bounds[i];
                    // Encapsulate all eight transformed local corners so rotation
                    // and scale are included, also for disabled colliders.
                    boxes[i] = new Bounds(collider.transform.TransformPoint(collider.center), Vector3.zero);
                    for (int mask = 0; mask < 8; mask++)
                        boxes[i].Encapsulate(collider.transform.TransformPoint(collider.center + new Vector3(
                            ((mask & 1) == 0 ? -0.5f : 0.5f) * collider.size.x,
                            ((mask & 2) == 0 ? -0.5f : 0.5f) * collider.size.y,
                            ((mask & 4) == 0 ? -0.5f : 0.5f) * collider.size.z)));
                }
                water.BoundsColliders = bounds;
                // Stores the world-space boxes computed above in the private m_bounds field.
                typeof(WaterRender).GetField("m_bounds", Private).SetValue(water, boxes);
                // Admitted only after the bounds are set. AllowStart then refuses this WaterRender
                // its own Start.
                Admit(water, release);
                water.enabled = true;
                var quality = water.GetComponent<WaterQuality>();
                if (quality)
                {
                    Admit(quality, release);
                    // The donor area is never visited, so force outside behaviour.
                    quality.ForceOutsideRegion = true;
                    Invoke(quality, typeof(WaterQuality), "Awake");
                    quality.enabled = true;
                    Invoke(quality, typeof(WaterQuality), "Start");
                }
                waterCount++;
            }
            // The list is only needed during activation, so it is emptied once the water is set
            // up.
            waters.Clear();
            initialized = true;
            // At this point outside is still false. The first Switch therefore stops the city
            // followers, then applies the side given by the gate distance.
            Switch(gateDistance > 0f);
            SyncReflection();
            log($"Regional environment ready: {regionSounds.Count} outdoor ambient emitters/zones, {effectCount} weather followers and {waterCount} visible water surfaces. Native sky/weather clock retained.");
        }
        internal void Update(float gateDistance)
        {
            if (!initialized) return;
            SyncReflection();
            // The side changes only after crossing the hysteresis band in NextSide.
            bool next = RegionalProfile.NextSide(outside, gateDistance);
            if (next != outside) Switch(next);
        }
        // Keep the donor's outdoor probe in baked mode and mirror the host
        // probe's baked cubemap and enabled state onto it.
        void SyncReflection()
        {
            // Does nothing when either probe is missing, when both are the same probe, or when the
            // host has no custom baked texture.
            var host = hostConditions.ReflectProbe;
            if (!outdoorProbe || !host || outdoorProbe == host) return;
            Texture cubemap = host.customBakedTexture;
            if (!cubemap) return;
            // Each assignment is guarded by a comparison, so values already in place are not
            // rewritten on every Update.
            if (outdoorProbe.mode != UnityEngine.Rendering.ReflectionProbeMode.Custom)
                outdoorProbe.mode = UnityEngine.Rendering.ReflectionProbeMode.Custom;
            if (outdoorProbe.customBakedTexture != cubemap) outdoorProbe.customBakedTexture = cubemap;
            bool active = host.enabled && host.gameObject.activeInHierarchy;
            if (outdoorProbe.enabled != active) outdoorProbe.enabled = active;
        }
        /// <summary>
        /// Stops the departing side's followers, writes the new side's profile onto the host
        /// managers, swaps the music pair, then rechecks every tracked sound.
        /// </summary>
        void Switch(bool next)
        {
            (outside ? regionProfile : cityProfile).StopEffects();
            outside = next;
            (outside ? regionProfile : cityProfile).Apply(hostConditions, hostWeather);
            hostAudio.AmbienceMusic = outside ? regionDayMusic : cityDayMusic;
            hostAudio.AmbienceNightMusic = outside ? regionNightMusic : cityNightMusic;
            foreach (var sound in citySounds) UpdateSound(sound);
            foreach (var sound in regionSounds) UpdateSound(sound);
            log($"Environment handoff: {(outside ? "Chersonese" : "Cierzo")}; music={hostAudio.AmbienceMusic}/{hostAudio.AmbienceNightMusic}; time and weather progress preserved.");
        }
        /// <summary>
        /// A disallowed sound is stopped and locked. An allowed sound is unlocked and played only
        /// inside its time window.
        /// </summary>
        void UpdateSound(AmbienceSound sound)
        {
            if (!sound) return;
            if (!AllowAmbience(sound))
            {
                sound.Stop(false);
                sound.Locked = true;
                return;
            }
            sound.Locked = false;
            if (AllowAmbiencePlay(sound)) sound.Play(false);
        }
    }
    /// <summary>
    /// A snapshot of selected public manager fields, read at construction and written back to the
    /// host managers by Apply.
    /// </summary>
    internal sealed class RegionalProfile
    {
        /// <summary>
        /// Public fields read through GetField by name. Apply writes them back in dictionary order.
        /// </summary>
        static readonly string[] ConditionsFields =
        {
            "SeasonsEnabled", "SnowEnabled", "MinMaxSnowQuantity", "Seasons",
            "DefaultTemperature", "TempMult"
        };
        static readonly string[] WeatherFields =
        {
            "SkyRayleight", "SkyBrightness", "SkyContrast", "CloudCoverage",
            "TargetWeathers", "WeatherProgressSpeed", "RainEffects",
            "SnowEffects", "SeasonEffects", "HasPrecipitation",
            "RainStatusToApply", "SeasonStatusToApply", "TimeToApplyStatus",
            "TimeToApplySeasonStatus"
        };
        readonly Dictionary<FieldInfo, object> conditions = new Dictionary<FieldInfo, object>();
        readonly Dictionary<FieldInfo, object> weather = new Dictionary<FieldInfo, object>();
        readonly List<AtmosphereTOD> atmosphere;
        readonly List<Season> seasons;
        readonly TargetWeather[] targets;
        readonly WeatherFollowCharacter[][] effects;
        /// <summary>
        /// Used by ValidateCompatible: both sides must report the same season area.
        /// </summary>
        readonly int seasonArea;
        internal RegionalProfile(EnvironmentConditions c, WeatherManagerNew w)
        {
            foreach (string name in ConditionsFields)
            {
                var field = typeof(EnvironmentConditions).GetField(name);
                conditions.Add(field, field.GetValue(c));
            }
            foreach (string name in WeatherFields)
            {
                var field = typeof(WeatherManagerNew).GetField(name);
                weather.Add(field, field.GetValue(w));
            }
            // AtmoTODConfig supersedes the serialized AtmoTOD when present.
            atmosphere = c.AtmoTODConfig ? c.AtmoTODConfig.AtmoTOD : c.AtmoTOD;
            seasons = c.Seasons;
            targets = w.TargetWeathers;
            seasonArea = c.SeasonAreaID;
            effects = new[] { w.RainEffects, w.SnowEffects, w.SeasonEffects };
            // Throws when the atmosphere list is null or empty, when seasons is null, or when
            // there are no weather targets.
            if (atmosphere == null || atmosphere.Count == 0 || seasons == null || targets == null || targets.Length == 0)
                throw new InvalidOperationException("Incomplete authored regional atmosphere/weather profile.");
        }
        /// <summary>
        /// The host keeps its own state across a switch. For that state to keep its meaning under
        /// either profile, both sides need the same season area, matching season months and
        /// matching target progress at each index.
        /// </summary>
        internal void ValidateCompatible(RegionalProfile other)
        {
            if (seasonArea != other.seasonArea || seasons.Count != other.seasons.Count ||
                targets.Length != other.targets.Length)
                throw new InvalidOperationException("Regional weather/season calendars cannot share current state.");
            for (int i = 0; i < seasons.Count; i++)
                if (!seasons[i] || !other.seasons[i] || seasons[i].StartMonth != other.seasons[i].StartMonth || seasons[i].EndMonth != other.seasons[i].EndMonth)
                    throw new InvalidOperationException("Regional season indices do not match.");
            for (int i = 0; i < targets.Length; i++)
                if (targets[i] == null || other.targets[i] == null || targets[i].Progress != other.targets[i].Progress)
                    throw new InvalidOperationException("Regional weather target indices do not match.");
        }
        /// <summary>
        /// A lazy iterator that creates a new set on every enumeration. It skips null arrays and
        /// destroyed or null followers.
        /// </summary>
        internal IEnumerable<WeatherFollowCharacter> Effects()
        {
            // Each live follower once, even when shared between arrays.
            var emitted = new HashSet<WeatherFollowCharacter>();
            foreach (var array in effects)
            {
                if (array == null) continue;
                foreach (var effect in array)
                    if (effect && emitted.Add(effect)) yield return effect;
            }
        }
        internal void StopEffects() { foreach (var effect in Effects()) effect.Stop(); }
        /// <summary>
        /// Writes the fields back, then selects the atmosphere entry. The loop stops at the first
        /// entry whose TOD is not below TimeOfDay and keeps the last index that was below it. With
        /// TODs 0, 6 and 18 and time 10, the index is 1; with time 0 it is 0. TimeOfDay itself is
        /// never written.
        /// </summary>
        internal void Apply(EnvironmentConditions c, WeatherManagerNew w)
        {
            foreach (var pair in conditions) pair.Key.SetValue(c, pair.Value);
            foreach (var pair in weather) pair.Key.SetValue(w, pair.Value);
            c.AtmoTOD = atmosphere;
            int index = 0;
            for (int i = 0; i < atmosphere.Count && c.TimeOfDay > atmosphere[i].TOD; i++) index = i;
            typeof(EnvironmentConditions).GetField("m_currentAtmoTODID", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, index);
            c.Refresh = true;
            c.RefreshAtmosphere = true;
        }
        /// <summary>
        /// The two thresholds form a band from -2 to 2 that prevents flicker. Going outside needs a
        /// distance above 2, and returning needs a distance below -2. A distance of 1 keeps the
        /// current side.
        /// </summary>
        internal static bool NextSide(bool outside, float distance) { return outside ? distance >= -2f : distance > 2f; }
        /// <summary>
        /// A negative start means always. A negative end means from start onward. Otherwise the
        /// window is half-open and wraps past midnight when start &gt; end. With start 20 and end
        /// 4, times 22 and 2 pass and 10 fails; start equal to end admits no time.
        /// </summary>
        internal static bool InTimeWindow(float time, float start, float end)
        {
            if (start < 0f) return true;
            if (end < 0f) return time >= start;
            return start <= end ? time >= start && time < end : time >= start || time < end;
        }
    }
}
