using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OpenCierzo {
    // Exactly one owner may render a city defender.  Remember and restore only
    // this actor's exception state; never hide imported authored content.
    internal sealed class CityGuardVisibility {
        /// <summary>
        /// Maps each tracked renderer to its forceRenderingOff value when first seen, so hiding and
        /// restoring never overwrite an authored hidden state.
        /// </summary>
        readonly Dictionary<Renderer,bool> previous=new Dictionary<Renderer,bool>();
        // Native spawn/load updates can temporarily replace or disable rigs on a
        // tracked renderer. Treat only live, complete tracked renderers as
        // render-ready instead of taking those caller-owned references as proof.
        internal bool Available { get {
            // A renderer that was already forced off on its own does not count, so a fully
            // authored-hidden view is not available.
            return previous.Any(e=>e.Key && e.Key.enabled
                && e.Key.gameObject.activeInHierarchy && !e.Value);
        } }
        internal string State { get {
            return "tracked="+previous.Count+", native-ready="+previous.Count(e=>e.Key
                && e.Key.enabled && e.Key.gameObject.activeInHierarchy && !e.Value);
        } }
        internal void Refresh(Renderer[] current) {
            // Null or destroyed entries in the input are dropped before comparison.
            HashSet<Renderer> now=new HashSet<Renderer>(current.Where(r=>r));
            foreach (KeyValuePair<Renderer,bool> remembered in previous.ToArray()) {
                if (!now.Contains(remembered.Key)) {
                    // A stale renderer may have been destroyed by native spawning/
                    // dirty-area work; restore only through a live Unity reference.
                    if (remembered.Key) { remembered.Key.forceRenderingOff=remembered.Value; }
                    previous.Remove(remembered.Key);
                }
            }
            foreach (Renderer r in now) {
                // Already tracked renderers keep their first recorded state; a later forced-off
                // value caused by Show is never recorded as authored.
                if (!previous.ContainsKey(r)) { previous.Add(r,r.forceRenderingOff); }
            }
        }
        internal void Show(bool visible) {
            foreach (KeyValuePair<Renderer,bool> remembered in previous) {
                // Showing never clears an authored forced-off state; it only adds hiding on top.
                if (remembered.Key) { remembered.Key.forceRenderingOff=!visible || remembered.Value; }
            }
        }
        // Exactly one resident view. If neither view can render, keep a living
        // post view active instead of leaving a reserve and its guard both absent.
        internal static bool ShowPair(CityGuardVisibility post,
            CityGuardVisibility body,bool atPost) {
            // Post shows when at post or body cannot render, provided post can render or body
            // cannot either. Example: atPost=false, body unavailable, post unavailable gives true,
            // so the post stays shown.
            bool showPost=(atPost || !body.Available) && (post.Available || !body.Available);
            post.Show(showPost); body.Show(!showPost); return showPost;
        }
        internal void Restore() {
            foreach (KeyValuePair<Renderer,bool> remembered in previous) {
                if (remembered.Key) { remembered.Key.forceRenderingOff=remembered.Value; }
            }
        }
    }
}
