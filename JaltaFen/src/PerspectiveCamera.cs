using Microsoft.Xna.Framework;

namespace JaltaFen
{
    /// <summary>
    /// A camera with a perspective projection, placed by its world matrix. The view matrix is the
    /// inverse of the world matrix and is kept in step whenever the world matrix changes.
    /// </summary>
    public class PerspectiveCamera
    {
        public Matrix viewMatrix = Matrix.Identity;
        public Matrix projectionMatrix;
        protected Matrix worldMatrix = Matrix.Identity;

        public PerspectiveCamera(float fieldOfView, float aspectRatio, float nearClip, float farClip)
        {
            Matrix.CreatePerspectiveFieldOfView(fieldOfView, aspectRatio, nearClip, farClip, out projectionMatrix);
        }

        /// <summary>
        /// Where the camera sits and which way it faces.
        /// </summary>
        public Matrix WorldMatrix
        {
            get { return worldMatrix; }
            set
            {
                worldMatrix = value;
                Matrix.Invert(ref worldMatrix, out viewMatrix);
            }
        }

        /// <summary>
        /// The translation of the world matrix; setting it keeps the orientation.
        /// </summary>
        public Vector3 Position
        {
            get { return worldMatrix.Translation; }
            set
            {
                Matrix world = worldMatrix;
                world.Translation = value;
                WorldMatrix = world;
            }
        }
    }
}
