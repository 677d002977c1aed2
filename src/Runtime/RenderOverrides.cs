using System;
using UnityEngine;

namespace TALRONOR.Perf.Runtime
{
    /// <summary>
    /// Aplica los ajustes de sombras en el <c>onPreCull</c> de la cámara principal y los repone
    /// en su <c>onPostRender</c>.
    /// </summary>
    /// <remarks>
    /// Filtrado por cámara: sólo la cámara principal (la de <c>GameCamera.instance</c>); los
    /// eventos de <c>Camera</c> son estáticos y los disparan todas las cámaras.
    /// </remarks>
    internal sealed class RenderOverrides : IDisposable
    {
        private readonly ShadowGovernor _shadows;

        private bool _applied;
        private bool _failedOnce;

        public RenderOverrides(ShadowGovernor shadows)
        {
            _shadows = shadows;
            Camera.onPreCull += OnPreCull;
            Camera.onPostRender += OnPostRender;
        }

        public static Camera MainCamera
        {
            get
            {
                var gc = GameCamera.instance;
                return gc != null ? gc.m_camera : null;
            }
        }

        private void OnPreCull(Camera cam)
        {
            // Camera events are static and fire for every camera, so all but the main camera are
            // ignored.
            if(cam == null || cam != MainCamera) return;
            try
            {
                _shadows.Apply(cam);
                // The flag is set only after Apply succeeded, so Restore is never called for a
                // failed apply.
                _applied = true;
            }
            catch(Exception ex) { Fail(ex); }
        }

        private void OnPostRender(Camera cam)
        {
            if(!_applied || cam == null || cam != MainCamera) return;
            try { _shadows.Restore(); }
            catch(Exception ex) { Fail(ex); }
            // The flag is cleared even if Restore threw, so a failing restore is not retried every
            // frame.
            _applied = false;
        }

        /// <summary>
        /// Red de seguridad si un render no llegó a onPostRender: repone lo que quedó aplicado.
        /// </summary>
        public void SafetyRestore()
        {
            if(_applied)
            {
                _shadows.Restore();
                _applied = false;
            }
        }

        private void Fail(Exception ex)
        {
            // Only the first error is logged; later ones are ignored without a message.
            if(_failedOnce) return;
            _failedOnce = true;
            PerfPlugin.Log.LogWarning("talronor.perf: error en los ajustes de render (se sigue intentando sin repetir este aviso): " + ex);
        }

        public void Dispose()
        {
            Camera.onPreCull -= OnPreCull;
            Camera.onPostRender -= OnPostRender;
            // The restore runs after unsubscribing, so no new apply can follow it.
            SafetyRestore();
        }
    }
}
