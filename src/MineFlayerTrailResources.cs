/*
 * Finds the single trail renderer on the Mine Flayer's bounce bullet template and checks that live
 * projectiles carry the same renderer layout and material. The constructor locates the template in
 * the actor's bullet bank and records its trail material. Bind resolves a live projectile's
 * renderer through the same Resolve checks and then compares material instances. Any deviation in
 * hierarchy, components or references throws InvalidOperationException instead of returning a
 * partial result.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    // Per-projectile binding to the bounce template's existing trail resource.
    // The mesh/material belong to the prefab and are reused by reference.
    public sealed class MineFlayerTrailResources
    {
        public const string Guid = "8b0dd96e2fe74ec7bebc1bc689c0008a";
        public readonly Projectile Template;
        public readonly Material Material;

        public MineFlayerTrailResources(AIActor actor)
        {
            // The actor's EnemyGuid must equal Guid exactly.
            if (actor == null || actor.EnemyGuid != Guid || actor.bulletBank == null || actor.bulletBank.Bullets == null)
                throw new InvalidOperationException("Mine Flayer trail actor mismatch");
            GameObject found = null;
            // Every entry named bounce is examined, so a second match, or a match without a
            // BulletObject, throws instead of one being picked.
            foreach (var entry in actor.bulletBank.Bullets)
                if (entry != null && entry.Name == "bounce")
                {
                    if (found != null || entry.BulletObject == null) throw new InvalidOperationException("Mine Flayer bounce template ambiguous or missing");
                    found = entry.BulletObject;
                }
            if (found == null) throw new InvalidOperationException("Mine Flayer bounce template missing");
            // If the bounce object has no Projectile component, Template is null and Resolve
            // throws.
            Template = found.GetComponent<Projectile>(); Material = Resolve(Template).material;
        }
        public CustomTrailRenderer Bind(Projectile projectile)
        {
            // The template itself is refused, so only spawned instances are bound.
            if (projectile == null || ReferenceEquals(projectile, Template))
                throw new InvalidOperationException("Mine Flayer trail requires live projectile");
            // Do not cache or touch their sharedMesh.  They must not write it.
            CustomTrailRenderer renderer = Resolve(projectile);
            // This is a Unity object comparison: the live renderer must use the very material
            // instance read from the template.
            if (renderer.material != Material)
                throw new InvalidOperationException("Mine Flayer trail material identity changed");
            return renderer;
        }
        private static CustomTrailRenderer Resolve(Projectile projectile)
        {
            // Only the custom trail path is accepted; a projectile that also carries a
            // TrailRenderer or ParticleTrail throws.
            if (projectile == null || projectile.TrailRenderer != null || projectile.ParticleTrail != null)
                throw new InvalidOperationException("Mine Flayer trail projectile representation changed");
            // The renderer must sit at Sprite/trail, and each step must be a uniquely named direct
            // child.
            Transform sprite = Child(projectile.transform, "Sprite");
            Transform node = Child(sprite, "trail");
            CustomTrailRenderer renderer = node.GetComponent<CustomTrailRenderer>();
            ProjectileTrailRendererController controller = projectile.GetComponent<ProjectileTrailRendererController>();
            // The projectile, its trail controller and the renderer must all point at this one
            // renderer and share one rigidbody. The trail node itself must have no children.
            if (node.childCount != 0 || renderer == null || renderer.material == null || renderer.material.shader == null ||
                projectile.CustomTrailRenderer != renderer || controller == null || controller.customTrailRenderer != renderer ||
                controller.trailRenderer != null || projectile.specRigidbody == null || renderer.specRigidbody != projectile.specRigidbody)
                throw new InvalidOperationException("Mine Flayer trail references changed");
            // The search includes inactive children, so a disabled extra trail renderer also
            // fails.
            CustomTrailRenderer[] all = projectile.GetComponentsInChildren<CustomTrailRenderer>(true);
            if (all.Length != 1 || all[0] != renderer)
                throw new InvalidOperationException("Mine Flayer trail set changed");
            ValidateNode(node);
            return renderer;
        }
        /// <summary>
        /// Any component other than Transform, CustomTrailRenderer, MeshFilter or MeshRenderer
        /// throws.
        /// </summary>
        internal static void ValidateNode(Transform node)
        {
            int renderers = 0, filters = 0, mesh = 0;
            foreach (Component c in node.GetComponents<Component>())
            {
                if (c is Transform) continue;
                if (c is CustomTrailRenderer) renderers++;
                else if (c is MeshFilter) filters++;
                else if (c is MeshRenderer) mesh++;
                else throw new InvalidOperationException("Mine Flayer trail component not represented");
            }
            // Exactly one trail renderer, plus an optional filter/renderer pair.
            if (renderers != 1 || filters > 1 || mesh != filters) throw new InvalidOperationException("Mine Flayer trail components ambiguous");
        }
        /// <summary>
        /// Returns the one direct child with this name; zero or several matches throw, and the
        /// search does not descend further.
        /// </summary>
        private static Transform Child(Transform parent, string name)
        {
            Transform found = null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name)
                {
                    if (found != null) throw new InvalidOperationException("Mine Flayer trail child ambiguous");
                    found = child;
                }
            }
            if (found == null) throw new InvalidOperationException("Mine Flayer trail child missing: " + name);
            return found;
        }
    }
}
