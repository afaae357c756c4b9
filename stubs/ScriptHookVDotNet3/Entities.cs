// Stand-in for ScriptHookVDotNet's entity wrappers (Entity, Ped, Vehicle, Model, Blip, Camera), over the plain world.
using System;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public enum BlipSprite { Helicopter = 43 }

    public enum BlipColor { White = 0, Red = 1, Green = 2, Blue = 3, Yellow = 5, Pink = 8, Orange = 17, Purple = 27 }

    [Flags]
    public enum AnimationFlags { UpperBodyOnly = 16 }

    public abstract class Entity
    {
        protected Entity(int handle) { Handle = handle; }

        public int Handle { get; }
        internal EntityData Data => GameWorld.Get(Handle);
        EntityData D => Data ?? throw new InvalidOperationException("Entity " + Handle + " does not exist");

        public bool Exists() => Data != null;
        /// <summary>
        /// This gives a made-up address that is non-zero while the entity exists and zero once it
        /// is gone. ScriptHookVDotNet returns the entity's real address in game memory.
        /// </summary>
        public IntPtr MemoryAddress => new IntPtr(Data == null ? 0 : 0x10000 + Handle);
        public Model Model => new Model(D.ModelHash);

        public Vector3 Position { get => D.Position; set { D.Position = value; } }
        public Vector3 Velocity { get => D.Velocity; set { D.Velocity = value; } }
        public Vector3 Rotation { get => D.Rotation; set { D.Rotation = value; } }
        public Vector3 RotationVelocity { get => D.RotationVelocity; set { D.RotationVelocity = value; } }
        public float Heading { get => D.Rotation.Z; set { D.Rotation = new Vector3(D.Rotation.X, D.Rotation.Y, value); } }
        public Vector3 ForwardVector => GameWorld.Forward(D.Rotation.Z);
        public int Health { get => D.Health; set { D.Health = value; } }
        public int MaxHealth { get => D.MaxHealth; set { D.MaxHealth = value; } }
        /// <summary>
        /// Death is judged by health alone in this stub: a ped at 100 or less, any other entity at
        /// 0 or less, or a missing entity. ScriptHookVDotNet asks the game whether the entity is
        /// dead.
        /// </summary>
        public bool IsDead => Data == null || D.Health <= (D.IsPed ? 100 : 0);
        public bool IsPersistent { get => D.Persistent; set { D.Persistent = value; } }
        public bool IsInvincible { get => D.Invincible; set { D.Invincible = value; } }
        public bool IsVisible { get => D.Visible; set { D.Visible = value; } }
        public bool IsCollisionEnabled { get => D.Collision; set { D.Collision = value; } }
        public bool IsPositionFrozen { get => D.Frozen; set { D.Frozen = value; } }
        public bool IsFireProof { get => D.FireProof; set { D.FireProof = value; } }
        public bool HasCollided => D.HasCollided;

        public void ApplyDamage(int damageAmount) { if (!D.Invincible) D.Health = System.Math.Max(0, D.Health - damageAmount); }
        public void Delete() => GameWorld.Delete(Handle);
        public void MarkAsNoLongerNeeded() { if (Data != null) D.Persistent = false; }
        /// <summary>
        /// Does nothing in this stub, unlike ScriptHookVDotNet, which detaches the entity from
        /// whatever it is attached to.
        /// </summary>
        public void Detach() { }

        public Blip AddBlip() => new Blip(Handle);

        public override bool Equals(object obj) => obj is Entity e && e.Handle == Handle;
        public override int GetHashCode() => Handle;

        internal static Entity FromHandle(int handle)
        {
            var e = GameWorld.Get(handle);
            if (e == null) return null;
            return e.IsPed ? (Entity)new Ped(handle) : new Vehicle(handle);
        }
    }

    public sealed class Ped : Entity
    {
        public Ped(int handle) : base(handle) { }

        public TaskInvoker Task => new TaskInvoker(this);
        /// <summary>
        /// These four states are fixed at false here, whereas ScriptHookVDotNet reads them from the
        /// game.
        /// </summary>
        public bool IsClimbing => false;
        public bool IsJumping => false;
        public bool IsFalling => false;
        public bool IsRagdoll => false;
        public bool BlockPermanentEvents { get => Data.BlockPermanentEvents; set { Data.BlockPermanentEvents = value; } }
        public bool CanWearHelmet { get => Data.CanWearHelmet; set { Data.CanWearHelmet = value; } }
        public bool IsInVehicle() => Data?.Vehicle > 0;
        public Vehicle CurrentVehicle => IsInVehicle() ? new Vehicle(Data.Vehicle) : null;
    }

    public sealed class Vehicle : Entity
    {
        public Vehicle(int handle) : base(handle) { }

        public bool IsEngineRunning { get => Data.Engine; set { Data.Engine = value; } }
        public float CurrentRPM { get => Data.Rpm; set { Data.Rpm = value; } }
        public float DirtLevel { get => Data.Dirt; set { Data.Dirt = value; } }
        public float Speed => Velocity.Length();

        /// <summary>Creates a ped of a model picked at random from the ped models of the model list.</summary>
        public Ped CreateRandomPedOnSeat(VehicleSeat seat)
        {
            var peds = GameWorld.Models.Where(m => m.Value.Kind == "ped").Select(m => m.Key).ToArray();
            return peds.Length == 0 ? null : CreatePedOnSeat(seat, new Model(peds[GTA.Math.Shared.Random.Next(peds.Length)]));
        }

        /// <summary>Creates a ped of the model in the seat (-1 is the driver's).</summary>
        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            if (!model.IsPed || Data.Seats.ContainsKey((int)seat)) return null;
            var ped = GameWorld.Create(true, model.Hash, Position, Heading);
            ped.Vehicle = Handle; ped.Seat = (int)seat;
            Data.Seats[(int)seat] = ped.Handle;
            return new Ped(ped.Handle);
        }
    }

    public enum VehicleSeat { Driver = -1 }

    public sealed class TaskInvoker
    {
        readonly Ped ped;
        internal TaskInvoker(Ped ped) { this.ped = ped; }

        public void ClearAllImmediately()
        {
            var d = ped.Data;
            d.FollowHandle = 0; d.Velocity = Vector3.Zero; d.Tasks.Clear();
        }

        public void PlayAnimation(string animDict, string animName, float speed, int duration, AnimationFlags flags)
            => ped.Data.Tasks.Add("anim " + animDict + "/" + animName + " " + duration);
    }

    public struct Model
    {
        public Model(int hash) { Hash = hash; }
        public Model(string name) : this(Game.GenerateHash(name)) { }

        public int Hash { get; }
        ModelInfo Info => GameWorld.Models.TryGetValue(Hash, out var m) ? m : null;
        bool Is(params string[] kinds) => Info != null && kinds.Contains(Info.Kind);

        public bool IsInCdImage => Info != null;
        public bool IsLoaded => Info != null;
        public bool IsPed => Is("ped");
        public bool IsVehicle => Is("car", "bike", "boat", "heli", "plane", "train");
        public bool IsBike => Is("bike");

        /// <summary>
        /// Returns at once, without loading anything or waiting out the timeout. ScriptHookVDotNet
        /// requests the model and waits for it to load.
        /// </summary>
        public bool Request(int timeout) => Info != null;
        public void MarkAsNoLongerNeeded() { }

        public override string ToString() => Info?.Name ?? "0x" + Hash.ToString("X8");
        public static implicit operator Model(string name) => new Model(name);
        public static implicit operator Model(int hash) => new Model(hash);
    }

    public sealed class Blip
    {
        static int next = 1;
        bool exists = true;
        internal Blip(int entity) { Entity = entity; Handle = next++; }

        public int Handle { get; }
        internal int Entity { get; }
        public BlipSprite Sprite { get; set; }
        public BlipColor Color { get; set; }
        public string Name { get; set; }
        public bool IsShortRange { get; set; }
        public float Scale { get; set; } = 1f;

        public bool Exists() => exists && GameWorld.Get(Entity) != null;
        /// <summary>
        /// Only marks this object as gone, unlike ScriptHookVDotNet, which removes the blip from
        /// the game's map.
        /// </summary>
        public void Delete() { exists = false; }
    }

    public sealed class Camera
    {
        static int next = 1;
        bool exists = true;
        internal Camera(Vector3 position, Vector3 rotation, float fov) { Handle = next++; Position = position; Rotation = rotation; FieldOfView = fov; }

        public int Handle { get; }
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }
        public float FieldOfView { get; set; }
        public bool IsActive { get; set; }

        /// <summary>The unit vector the camera looks along: rotation X is pitch, Z is heading.</summary>
        public Vector3 Direction
        {
            get
            {
                double pitch = Rotation.X * System.Math.PI / 180.0;
                return GameWorld.Forward(Rotation.Z) * (float)System.Math.Cos(pitch) + Vector3.WorldUp * (float)System.Math.Sin(pitch);
            }
        }

        public Vector3 RightVector { get { var f = Direction; var r = new Vector3(f.Y, -f.X, 0f); r.Normalize(); return r; } }
        public Vector3 UpVector { get { var f = Direction; var r = RightVector; return new Vector3(r.Y * f.Z - r.Z * f.Y, r.Z * f.X - r.X * f.Z, r.X * f.Y - r.Y * f.X); } }

        public bool Exists() => exists;
        public void Delete() { exists = false; if (GameWorld.RenderingCamera == this) GameWorld.RenderingCamera = null; }
        public void StopPointing() { }
    }
}
