/*
 * A short-lived particle that moves in a straight line at a fixed speed and fades out until its
 * lifetime runs out, written to the Quail2D IGameObject pattern so that a game object collection
 * can update, collide and draw it. Its creator sets ParticleAnimationIndex, Direction and
 * InitialParticleLifeTime. Internal_Initialize then builds the bounding box from the animation's
 * first frame and starts the lifetime. During collision updates, Internal_UpdateWithCollisions
 * records the old location, moves, and splits the movement into per-step slices. The collision
 * pass rewinds with Internal_PrepareForCollision and advances one slice at a time with
 * Internal_DoCollisionStepMovement.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Quail2D;

namespace AstroMan
{
	public struct PlayerBulletParticle : IGameObject<PlayerBulletParticle>
	{
		/// <summary>
		/// In units per unit of Core.TimeElapsed. Update multiplies it by Direction, so a Direction
		/// that is not unit length also scales the speed.
		/// </summary>
		const float DefaultSpeed = 192;

		// Stuff to pass in on creation
		public int BulletIndex;
		public int ParticleAnimationIndex;
		public Vector2 Direction;
		public float InitialParticleLifeTime;

		/// <summary>
		/// Shared by every particle and must be assigned before any particle is initialized or
		/// drawn, because both look up the sprite section through it.
		/// </summary>
		public static cSpriteSheet ParticleSheet;

		public float Speed;
		private float ParticleLifeTime;

		#region IGameObject generated code
		public int Internal_GetPrevObjectIndex() { return this.PrevObjectIndex; }
		public void Internal_SetPrevObjectIndex(int PrevObjectIndex) { this.PrevObjectIndex = PrevObjectIndex; }
		public bool Internal_GetDestroy() { return this.Destroy; }
		public bool Internal_GetTeleport() { return this.Teleport; }
		public void Internal_GetLocation(out Vector2 Location) { Location = this.Location; }
		public void Internal_GetBoundingBox(out BoundingBox2D BoundingBox) { BoundingBox = this.BoundingBox; }
		public void Internal_GetCollisionBox(out BoundingBox2D CollisionBox) { CollisionBox = this.CollisionBox; }
		public cGameObjectCollectionBase Internal_GetParentCollection() { return this.ParentCollection; }

		cGameObjectCollection<PlayerBulletParticle> ParentCollection;
		public cLayer Layer;

		int PrevObjectIndex;

		/// <summary>
		/// Teleport is set so the first collision update does not sweep from the default location
		/// to wherever the creator placed the particle.
		/// </summary>
		public void Internal_Initialize(cGameObjectCollection<PlayerBulletParticle> ParentCollection, cLayer Layer)
		{
			this.ParentCollection = ParentCollection;
			this.Layer = Layer;
			PrevObjectIndex = -1;
			Teleport = true;
			this.Initialize();

			this.OldLocation = this.Location;
		}
		public void Internal_Kill()
		{
		}

		Vector2 OldLocation;
		public Vector2 CollisionStepMovement;
		public bool Destroy, Teleport;
		public Vector2 Location;
		public BoundingBox2D BoundingBox;
		public BoundingBox2D CollisionBox;
		public void Internal_PrepareForCollision()
		{
			this.Location = this.OldLocation;
		}
		public void Internal_DoCollisionStepMovement()
		{
			this.Location += this.CollisionStepMovement;
		}
		/// <summary>
		/// Only object types listed in CollideWithObjectTypes are checked, each by the other type's
		/// collection against this particle.
		/// </summary>
		public void Internal_CheckForCollisions(int ObjectIndex, int LayerIndex)
		{
			// Registered without tile map collision: only object collisions apply
			if (this.ParentCollection.CollideWithObjectTypes != null)
			{
				foreach (Type OtherObjectType in this.ParentCollection.CollideWithObjectTypes)
				{
					Core.GameObjects.GameObjectCollections[OtherObjectType].CollisionCheckOnLayer(ref this,
						ObjectIndex, LayerIndex);
				}
			}
		}

		public void Internal_Update()
		{
			this.Update();
		}
		public void Internal_LateUpdate()
		{
		}
		/// <summary>
		/// For example, moving (8, 0) in one update with 4 collision steps gives a step movement of
		/// (2, 0). A teleport or no movement gives zero.
		/// </summary>
		public void Internal_UpdateWithCollisions()
		{
			this.OldLocation = this.Location;
			this.Update();

			if (this.Teleport)
			{
				this.Teleport = false;
				this.OldLocation = this.Location;
			}

			this.CollisionStepMovement = this.Location != this.OldLocation
				? (this.Location - this.OldLocation) / Core.NumberOfCollisionSteps : Vector2.Zero;
		}
		public void Internal_Draw()
		{
			Display.LocalLocation = this.Location;
			this.Draw();
		}
		/// <summary>
		/// Empty, so collisions never change the particle.
		/// </summary>
		public void Internal_Collide<U>(ref U GameObject, int ObjectIndex) where U : struct, IGameObject<U>
		{
		}
		#endregion

		private void Initialize()
		{
			// Only the first frame of the animation is used, both here and when drawing, so the
			// particle never animates.
			cSpriteSection ParticleSection = ParticleSheet.SpriteSectionList[
				ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

			float BoundingBoxX1 = -ParticleSection.Origin.X;
			float BoundingBoxY1 = -ParticleSection.Origin.Y;

			// The box is the sprite's source size, offset by its origin so that the origin sits at
			// Location.
			BoundingBox = new BoundingBox2D(BoundingBoxX1, BoundingBoxY1,
				BoundingBoxX1 + ParticleSection.SourceRect.Width, BoundingBoxY1 + ParticleSection.SourceRect.Height);

			Speed = DefaultSpeed;
			ParticleLifeTime = InitialParticleLifeTime;
		}

		/// <summary>
		/// Destroy is set once the remaining lifetime reaches zero or less.
		/// </summary>
		private void Update()
		{
			this.Location += Direction * Speed * Core.TimeElapsed;

			// Decrement and check against life time
			ParticleLifeTime -= Core.TimeElapsed;

			if (ParticleLifeTime <= 0)
			{
				this.Destroy = true;
			}
		}

		private void Draw()
		{
			cSpriteSection ParticleSection = ParticleSheet.SpriteSectionList[
				ParticleSheet.SpriteAnimationList[ParticleAnimationIndex].AnimationFrameList[0].SpriteSectionIndex];

			// Alpha is the share of lifetime left. For example, 0.25 left of 1.0 draws at a
			// quarter opacity.
			Display.DrawQuad(cTransform.Default.Move(-ParticleSection.Origin), false, false,
				new Color(1, 1, 1, this.ParticleLifeTime / this.InitialParticleLifeTime),
				ParticleSheet.SheetTexture, ParticleSection.SourceRect, null);
		}
	}
}
