/*
 * Extends the perspective camera with pitch and yaw angles that are layered on top of a stored
 * base orientation. Assigning either angle rebuilds WorldMatrix as yaw/pitch rotation, then the
 * base orientation, then a translation to Position. SetBaseOrientation captures the current world
 * rotation as the new base and reapplies both angles.
 */
using Microsoft.Xna.Framework;

namespace JaltaFen
{
    public class FirstPersonCamera : PerspectiveCamera
    {
        /// <summary>
        /// Rotation-only matrix; its translation is zeroed when captured, so position comes solely
        /// from Position when WorldMatrix is rebuilt.
        /// </summary>
        protected Matrix baseOrientation = Matrix.Identity;
        protected float xRotation = 0.0f;
        protected float yRotation = 0.0f;

        /// <summary>
        /// Pitch angle in radians, passed as the pitch argument of CreateFromYawPitchRoll.
        /// </summary>
        public float XRotation
        {
            get { return this.xRotation; }
            set 
            { 
                // Stores the raw value first and then clamps the stored copy. For example,
                // assigning 2.0 leaves xRotation at PiOver2, about 1.5708.
                this.xRotation = value;
                // Clamp pitch to the range -PiOver2 - PiOver2.
                if (this.xRotation > MathHelper.PiOver2)
                {
                    this.xRotation = MathHelper.PiOver2;
                }
                else if (this.xRotation < -MathHelper.PiOver2)
                {
                    this.xRotation = -MathHelper.PiOver2;
                }

                Matrix rotationMatrix;
                Matrix.CreateFromYawPitchRoll(this.yRotation, this.xRotation, 0f, out rotationMatrix);
                Matrix translationMatrix = Matrix.CreateTranslation(Position);

                // XNA multiplies row vectors on the left, so a vertex is first turned by the local
                // yaw and pitch, then by the base orientation, and finally moved to Position.
                this.WorldMatrix = rotationMatrix * baseOrientation * translationMatrix;
            }
        }

        /// <summary>
        /// Yaw angle in radians. Unlike pitch it is not clamped, so it can grow past a full turn.
        /// </summary>
        public float YRotation
        {
            get { return this.yRotation; }
            set 
            { 
                this.yRotation = value;

                Matrix rotationMatrix;
                Matrix.CreateFromYawPitchRoll(this.yRotation, this.xRotation, 0f, out rotationMatrix);
                Matrix translationMatrix = Matrix.CreateTranslation(Position);

                this.WorldMatrix =  rotationMatrix * baseOrientation * translationMatrix;
            }
        }

        public void SetBaseOrientation()
        {
            baseOrientation = this.WorldMatrix;
            // Clearing the translation keeps position from being applied twice, once through
            // baseOrientation and once through the translation matrix.
            baseOrientation.Translation = Vector3.Zero;
          
            // Reassigning the angles runs their setters, which rebuilds WorldMatrix from the newly
            // captured base.
            XRotation = this.xRotation;
            YRotation = this.yRotation;
        }

        public FirstPersonCamera(float fieldOfView, float aspectRatio, float nearClip, float farClip)
            : base(fieldOfView, aspectRatio, nearClip, farClip)
        {
        }
    }
}
