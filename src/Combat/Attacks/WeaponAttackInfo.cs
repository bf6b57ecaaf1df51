using System;
using HarmonyLib;

namespace VikingLib.Combat.Attacks
{
    /// <summary>
    /// Logical descriptor for a single step or target of a weapon attack sequence.
    /// Supports network RPC serialization via a custom flags field.
    /// </summary>
    public class WeaponAttackInfo
    {
        /// <summary>
        /// The key corresponding to this attack's multiplier profile (e.g. "primary_1", "secondary", "pickaxe_chunk_0").
        /// </summary>
        public string StepKey { get; set; } = "primary_1";

        /// <summary>
        /// Display name of the logical attack step (e.g. "Primary Hit 1", "Heavy Slam", "Mining Cleave").
        /// </summary>
        public string DisplayName { get; set; } = "Primary Hit 1";

        /// <summary>
        /// The weapon used to attack.
        /// </summary>
        public ItemDrop.ItemData Weapon { get; set; }

        /// <summary>
        /// The profile for the weapon.
        /// </summary>
        public WeaponAttackProfile Profile { get; set; }

        /// <summary>
        /// Total number of targets struck during the attack step.
        /// </summary>
        public int TargetCount { get; set; } = 1;

        /// <summary>
        /// Index of this specific target struck during the step (0-based).
        /// </summary>
        public int TargetIndex { get; set; } = 0;

        /// <summary>
        /// Pickaxe special
        /// </summary>
        public bool IsPickaxeSpecial { get; set; }

        /// <summary>
        /// Number of chunks that can be mined from the target.  Used for pickaxe special.
        /// </summary>
        public int PickaxeChunkCount { get; set; } = 1;

        /// <summary>
        /// Custom packed flags communicated across network RPC payloads.
        /// </summary>
        public uint CustomFlags { get; set; }

        /// <summary>
        /// Reinterprets the 32-bit CustomFlags as the 64-bit DamageFlags; bits above 31 are dropped
        /// on set, so only the first 32 flags survive the round trip.
        /// </summary>
        public DamageFlags Flags
        {
            get { return (DamageFlags)CustomFlags; }
            set { CustomFlags = (uint)value; }
        }

        /// <summary>
        /// A null profile becomes an empty profile, so Profile is never null after construction.
        /// </summary>
        public WeaponAttackInfo(string stepKey, string displayName, ItemDrop.ItemData weapon = null, WeaponAttackProfile profile = null)
        {
            this.StepKey = stepKey;
            this.DisplayName = displayName;
            this.Weapon = weapon;
            this.Profile = profile ?? new WeaponAttackProfile();
        }

        /// <summary>
        /// Shallow copy: Weapon and Profile are shared with the original, not duplicated.
        /// </summary>
        public WeaponAttackInfo Clone()
        {
            return new WeaponAttackInfo(this.StepKey, this.DisplayName, this.Weapon, this.Profile)
            {
                TargetCount = this.TargetCount,
                TargetIndex = this.TargetIndex,
                IsPickaxeSpecial = this.IsPickaxeSpecial,
                PickaxeChunkCount = this.PickaxeChunkCount,
                CustomFlags = this.CustomFlags
            };
        }

        /// <summary>
        /// Serializes metadata attributes into the network packet.
        /// </summary>
        public void Serialize(ZPackage pkg)
        {
            // Counts are written as 16-bit values, so values above 32767 wrap. Field order here
            // must match the read order in Deserialize exactly.
            pkg.Write((short)TargetIndex);
            pkg.Write((short)TargetCount);
            pkg.Write(IsPickaxeSpecial);
            pkg.Write((short)PickaxeChunkCount);
            pkg.Write(CustomFlags);
            pkg.Write(StepKey ?? "");
            pkg.Write(DisplayName ?? "");
        }

        /// <summary>
        /// Deserializes metadata attributes from the network packet.
        /// </summary>
        public static WeaponAttackInfo Deserialize(ZPackage pkg, byte version, HitData hit)
        {
            short idx = pkg.ReadShort();
            short count = pkg.ReadShort();
            bool isPickaxe = pkg.ReadBool();
            short chunks = pkg.ReadShort();
            uint flags = pkg.ReadUInt();
            string stepKey = pkg.ReadString();
            string displayName = pkg.ReadString();

            // Weapon and profile are not sent; they are rebuilt from the attacker's currently
            // equipped weapon, so a weapon swap between hit and receipt changes the profile. A
            // non-Humanoid or missing attacker gives the fallback single-step profile.
            var attacker = hit?.GetAttacker() as Humanoid;
            ItemDrop.ItemData weapon = attacker != null ? attacker.GetCurrentWeapon() : null;
            WeaponAttackProfile profile = WeaponAttackRegistry.GetProfile(weapon);
            return new WeaponAttackInfo(stepKey, displayName, weapon, profile)
            {
                TargetIndex = idx,
                TargetCount = count,
                IsPickaxeSpecial = isPickaxe,
                PickaxeChunkCount = chunks,
                CustomFlags = flags
            };
        }
    }
}
