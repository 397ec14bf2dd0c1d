/*
 * Draws a bell block's rotor, bell and clapper meshes in the opaque pass while its BellSimulation
 * is not standing still, and advances that simulation by each frame's delta as it draws. The three
 * meshes are uploaded once in the constructor and freed in Dispose. Rotor and bell share one model
 * matrix swung by bellAngle, while the clapper gets its own matrix swung by clapperAngle about the
 * same rotor axis. Because time only advances inside this draw path, the simulation does not step
 * in frames where the bell is still or the stage is not Opaque.
 */
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace SoundOfConfession
{
    public class BellRenderer : IRenderer
    {
        ICoreClientAPI api;

        BlockPos pos;

        /// <summary>
        /// GPU mesh handles created from the MeshData passed to the constructor; released in
        /// Dispose.
        /// </summary>
        MeshRef rotorMeshref;
        MeshRef bellMeshref;
        MeshRef clapperMeshref;

        public Matrixf ModelMat = new Matrixf();

        /// <summary>
        /// Pivot of the swing in sixteenths of a block; each use divides it by 16, so a Y of 12
        /// becomes 0.75 blocks.
        /// </summary>
        Vec3f rotorAxis;
        public float phase, amplitude, frequency;
        float angleYRad;
        

        BellSimulation bellSimulation;
        public BellRenderer(ICoreClientAPI coreClientAPI, BlockPos pos, BellSimulation bellSimulation, MeshData bellMesh, MeshData clapperMesh, MeshData rotorMesh,  Vec3f rotorAxis, float angleYRad)
        {
            api = coreClientAPI;
            this.pos = pos;
            this.bellSimulation = bellSimulation;
            this.rotorAxis = rotorAxis;
            this.angleYRad = angleYRad;
            rotorMeshref = coreClientAPI.Render.UploadMesh(rotorMesh);
            bellMeshref = coreClientAPI.Render.UploadMesh(bellMesh);
            clapperMeshref = coreClientAPI.Render.UploadMesh(clapperMesh);
        }

        public double RenderOrder => 0.5;

        public int RenderRange => 24;

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            // Skips drawing entirely if any of the three uploads produced no handle.
            if (rotorMeshref == null || bellMeshref == null || clapperMeshref == null)
            {
                return;
            }

            if (!bellSimulation.isStandingStill && stage == EnumRenderStage.Opaque)
            {
                IRenderAPI render = api.Render;
                Vec3d camPos = api.World.Player.Entity.CameraPos;

                // Face culling is turned off so faces seen from behind still draw.
                render.GlDisableCullFace();
                render.GlToggleBlend(true);

                IStandardShaderProgram prog = render.PreparedStandardShader(pos.X, pos.Y, pos.Z);

                prog.Tex2D = api.BlockTextureAtlas.AtlasTextures[0].TextureId;

                prog.ViewMatrix = render.CameraMatrixOriginf;
                prog.ProjectionMatrix = render.CurrentProjectionMatrix;

                // Steps the simulation before reading bellAngle and clapperAngle, so both matrices
                // below use the angles for this frame.
                bellSimulation.IncrementSimulationTime(deltaTime);                

                // The translation is relative to the camera because the view matrix is
                // CameraMatrixOriginf, which places the camera at the origin. The turn by
                // angleYRad happens about the block centre (0.5, 0.5, 0.5), and the swing happens
                // about rotorAxis.
                prog.ModelMatrix = ModelMat
                    .Identity()
                    .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                    .Translate(0.5f, 0.5f, 0.5f) //non variable below
                    .RotateY(angleYRad)
                    .Translate(-0.5f, -0.5f, -0.5f) // to center on Y axis
                    .Translate(rotorAxis.X/16f, rotorAxis.Y/16f, rotorAxis.Z/16f) // move in rotor axis
                    .RotateX(bellSimulation.bellAngle) // rotate arround rotor axis
                    .Translate(-rotorAxis.X/16f, -rotorAxis.Y/16f, -rotorAxis.Z/16f) // move back out of rotor axis
                    .Values
                ;
                render.RenderMesh(rotorMeshref);
                render.RenderMesh(bellMeshref);

                // Rebuilt from identity with the same steps, changing only the swing angle, so the
                // clapper can swing apart from the bell.
                prog.ModelMatrix = ModelMat
                    .Identity()
                    .Translate(pos.X - camPos.X, pos.Y - camPos.Y, pos.Z - camPos.Z)
                    .Translate(0.5f, 0.5f, 0.5f) //non variable below
                    .RotateY(angleYRad)
                    .Translate(-0.5f, -0.5f, -0.5f) // to center on Y axis
                    .Translate(rotorAxis.X/16f, rotorAxis.Y/16f, rotorAxis.Z/16f) // move in rotor axis
                    .RotateX(bellSimulation.clapperAngle) // rotate arround rotor axis
                    .Translate(-rotorAxis.X/16f, -rotorAxis.Y/16f, -rotorAxis.Z/16f) // move back out of rotor axis
                    .Values
                ;
                render.RenderMesh(clapperMeshref);                    
            
                // Ends the shader only after all three meshes have been drawn with it.
                prog.Stop();  
            }
        }

        public void Dispose()
        {
            // Removes this renderer from the opaque stage before its meshes are freed.
            api.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);

            bellMeshref?.Dispose();
            clapperMeshref?.Dispose();
            rotorMeshref?.Dispose();

        }
    }
}
