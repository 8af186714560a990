using Microsoft.Xna.Framework;

namespace JaltaFen
{
    /// <summary>
    /// A camera with an off-centre orthographic projection, as a light camera for one shadow
    /// cascade. Its view matrix is set directly.
    /// </summary>
    public class OrthographicCamera
    {
        public Matrix viewMatrix = Matrix.Identity;
        public Matrix projectionMatrix;
        Matrix viewProjectionMatrix;

        public OrthographicCamera(float left, float right, float bottom, float top, float nearClip, float farClip)
        {
            Matrix.CreateOrthographicOffCenter(left, right, bottom, top, nearClip, farClip, out projectionMatrix);
            viewProjectionMatrix = projectionMatrix;
        }

        public void SetViewMatrix(ref Matrix view)
        {
            viewMatrix = view;
            Matrix.Multiply(ref viewMatrix, ref projectionMatrix, out viewProjectionMatrix);
        }

        /// <summary>
        /// View times projection: world space to the light's clip space.
        /// </summary>
        public Matrix ViewProjectionMatrix
        {
            get { return viewProjectionMatrix; }
        }

        public void GetViewProjMatrix(out Matrix viewProj)
        {
            viewProj = viewProjectionMatrix;
        }
    }
}
