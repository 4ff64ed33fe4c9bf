using System;

namespace PelteTix.Core.Render3D
{
    /// <summary>
    /// Orbit-camera view parameters: a target point around which the eye orbits at a fixed
    /// eye-target distance, looking toward the target. The remaining parameters set the
    /// perspective projection.
    /// </summary>
    public sealed class OrbitCamera
    {
        /// <summary>The view centre — the orbit pivot — and the anchor for dolly and pan.</summary>
        public Vec3 Target;

        /// <summary>
        /// The view's framing radius: half the diagonal of the framed bounding box. It sizes
        /// the near and far planes.
        /// </summary>
        public double SceneRadius = 1d;

        /// <summary>Distance from the eye to Target (the orbit radius).</summary>
        public double Distance = 1d;

        /// <summary>Yaw around the world y (vertical) axis, in degrees; wraps to (-360, 360).</summary>
        public double AzimuthDegrees = 55d;

        /// <summary>Pitch from the horizontal plane, in degrees, clamped to [-89, 89].</summary>
        public double ElevationDegrees = 22d;

        /// <summary>Perspective vertical field of view, in degrees.</summary>
        public double FieldOfViewDegrees = 35d;

        /// <summary>The view's framing distance: the eye distance that fits the whole bounding box.</summary>
        private double _framedDistance = 1d;

        /// <summary>The azimuth the camera is built with.</summary>
        public const double DefaultAzimuthDegrees = 55d;

        /// <summary>The elevation the camera is built with.</summary>
        public const double DefaultElevationDegrees = 22d;

        /// <summary>Smallest allowed eye distance as a fraction of the framed distance (zoom-in limit).</summary>
        public double MinDistanceFactor = 0.15d;

        /// <summary>Largest allowed eye distance as a fraction of the framed distance (zoom-out limit).</summary>
        public double MaxDistanceFactor = 12d;

        /// <summary>Maximum pitch magnitude in degrees, keeping the orbit clear of the poles.</summary>
        private const double MaxElevationDegrees = 89d;

        // Creates a camera with the default orientation; the caller then sizes it with
        // FrameBounds so the whole box is in frame.
        public OrbitCamera()
        {
        }

        /// <summary>
        /// Sizes and centres the camera to frame a bounding box: Target is the
        /// box centre, and the framing distance follows from the half-extent
        /// diagonal and the vertical FOV — the eye distance that fits the whole box:
        /// distance = radius / sin(fovY / 2), times a small margin. SceneRadius is that
        /// half-extent diagonal, and the new framing distance seeds Distance.
        /// </summary>
        /// <param name="min">Lower bounds corner.</param>
        /// <param name="max">Upper bounds corner.</param>
        public void FrameBounds(Vec3 min, Vec3 max)
        {
            // The box centre is the orbit pivot, so rotation always turns about the middle of the
            // framed geometry.
            Target = new Vec3((min.X + max.X) * 0.5, (min.Y + max.Y) * 0.5, (min.Z + max.Z) * 0.5);
            Vec3 half = new Vec3((max.X - min.X) * 0.5, (max.Y - min.Y) * 0.5, (max.Z - min.Z) * 0.5);
            double radius = half.Length;
            // A single-point box has zero diagonal, which would give a zero framing distance and
            // collapse the zoom limits to zero; a unit radius keeps them usable.
            if (radius <= 0d)
            {
                radius = 1d;
            }
            SceneRadius = radius;

            double fov = FieldOfViewDegrees * Math.PI / 180d;
            const double framingMargin = 1.15d;
            // Example: FOV 35° gives sin(17.5°) ≈ 0.301, so radius 1 frames at about 1 / 0.301 *
            // 1.15 ≈ 3.82. Dolly limits are fractions of this value.
            _framedDistance = radius / Math.Sin(fov * 0.5d) * framingMargin;
            // Framing replaces the current zoom level, but orientation is kept.
            Distance = _framedDistance;
        }

        /// <summary>
        /// Restores the default azimuth and elevation, leaving SceneRadius, Target,
        /// FieldOfViewDegrees, the zoom limits, and the current Distance untouched.
        /// </summary>
        public void ResetOrientation()
        {
            AzimuthDegrees = DefaultAzimuthDegrees;
            ElevationDegrees = DefaultElevationDegrees;
        }

        /// <summary>
        /// Rotates viewpoint: the eye orbits Target around the world-vertical axis
        /// and above/below the horizontal plane through it. Azimuth is applied unclamped and
        /// wraps; elevation is applied then clamped to [-89, 89]. Target and the radius are
        /// unchanged.
        /// </summary>
        /// <param name="deltaAzimuthDegrees">Added to <see cref="AzimuthDegrees"/>.</param>
        /// <param name="deltaElevationDegrees">Added to ElevationDegrees, then clamped.</param>
        public void Orbit(double deltaAzimuthDegrees, double deltaElevationDegrees)
        {
            AzimuthDegrees = AzimuthDegrees + deltaAzimuthDegrees;
            // The % operator keeps the sign of the dividend, so 370 becomes 10 and -400 becomes
            // -40. Values stay strictly inside (-360, 360).
            if (AzimuthDegrees >= 360d || AzimuthDegrees <= -360d)
            {
                AzimuthDegrees = AzimuthDegrees % 360d;
            }

            double elevation = ElevationDegrees + deltaElevationDegrees;
            // Keeping the pitch short of ±90° keeps cos(e) above zero. At the pole the view
            // direction would be parallel to world-up, and cross(toTarget, worldUp) would have no
            // direction.
            if (elevation > MaxElevationDegrees)
            {
                elevation = MaxElevationDegrees;
            }
            if (elevation < -MaxElevationDegrees)
            {
                elevation = -MaxElevationDegrees;
            }
            ElevationDegrees = elevation;
        }

        /// <summary>
        /// Dollies toward or away from Target: Distance is multiplied by
        /// factor (&gt; 1 zooms out, &lt; 1 zooms in) and clamped to the zoom limits
        /// [MinDistanceFactor, MaxDistanceFactor] times the framed distance. Orientation,
        /// Target, and FieldOfViewDegrees are unchanged.
        /// </summary>
        /// <param name="factor">Multiplier for Distance; &lt;= 0 or NaN is ignored.</param>
        public void Dolly(double factor)
        {
            // The NaN test is needed because NaN <= 0 is false.
            if (factor <= 0d || double.IsNaN(factor))
            {
                return;
            }

            double next = Distance * factor;
            // Limits come from the framed distance, not the current one, so repeated dollies stop
            // at a fixed range. Before FrameBounds that range is [0.15, 12].
            double min = _framedDistance * MinDistanceFactor;
            double max = _framedDistance * MaxDistanceFactor;
            if (next < min)
            {
                next = min;
            }
            if (next > max)
            {
                next = max;
            }
            Distance = next;
        }

        /// <summary>
        /// Slides the view: Target translates within the camera's screen plane by pixel
        /// deltas. World units per pixel are derived from the pinhole projection — at Distance from the
        /// target the vertical view height is 2 * Distance * tan(fovY / 2), and it spans
        /// viewportHeight pixels. Right is normalize(cross(toTarget, worldUp)) and up is
        /// cross(right, toTarget). Distance, Azimuth, Elevation, and
        /// FieldOfViewDegrees are unchanged.
        /// </summary>
        /// <param name="deltaPixelsX">Horizontal drag in pixels.</param>
        /// <param name="deltaPixelsY">Vertical drag in pixels.</param>
        /// <param name="viewportHeight">Viewport height in pixels; &lt;= 0 is ignored.</param>
        public void Pan(double deltaPixelsX, double deltaPixelsY, int viewportHeight)
        {
            if (viewportHeight <= 0)
            {
                return;
            }

            const double degToRad = Math.PI / 180d;
            double fov = FieldOfViewDegrees * degToRad;
            // Example: Distance 10 and FOV 35° give tan(17.5°) ≈ 0.315, a view height of about
            // 6.31. Over 600 px that is about 0.0105 world units per pixel.
            double worldPerPixel = 2d * Distance * Math.Tan(fov * 0.5d) / viewportHeight;

            Vec3 eye = EyePosition();
            // This is the same eye the view matrix uses, so pan axes match what is on screen.
            Vec3 toTarget = (Target - eye).Normalized();
            Vec3 worldUp = new Vec3(0d, 1d, 0d);
            // Elevation is clamped to ±89°, so toTarget is never parallel to worldUp and this
            // cross product has a usable length.
            Vec3 right = Vec3.Cross(toTarget, worldUp).Normalized();
            // Right and toTarget are unit length and perpendicular, so up is already unit length
            // and needs no normalising.
            Vec3 up = Vec3.Cross(right, toTarget);
            // The target moves against horizontal drag and along vertical drag, scaled so one
            // pixel equals one pixel's worth of world distance at the target.
            Target = Target - right * (deltaPixelsX * worldPerPixel) + up * (deltaPixelsY * worldPerPixel);
        }

        /// <summary>
        /// Computes the eye position at spherical angles from Azimuth and
        /// Elevation: x = Target.X + Distance * cos(e) * sin(a), y = Target.Y + Distance * sin(e),
        /// z = Target.Z + Distance * cos(e) * cos(a), where a is AzimuthDegrees and e is
        /// ElevationDegrees converted to radians.
        /// </summary>
        /// <returns>The eye position vector.</returns>
        public Vec3 EyePosition()
        {
            const double degToRad = Math.PI / 180d;
            double azimuth = AzimuthDegrees * degToRad;
            double elevation = ElevationDegrees * degToRad;
            double cosElevation = Math.Cos(elevation);
            // At azimuth 0 and elevation 0 the eye sits on +Z from the target. Positive elevation
            // raises it along +y.
            return new Vec3(
                Target.X + Distance * cosElevation * Math.Sin(azimuth),
                Target.Y + Distance * Math.Sin(elevation),
                Target.Z + Distance * cosElevation * Math.Cos(azimuth));
        }

        /// <summary>
        /// Builds the world-to-eye view transform looking from EyePosition
        /// toward Target with world-up (0, 1, 0).
        /// </summary>
        /// <returns>The view matrix from world space to eye space.</returns>
        public Mat4 ViewMatrix()
        {
            return Mat4.LookAt(EyePosition(), Target, new Vec3(0d, 1d, 0d));
        }

        /// <summary>
        /// Builds the standard perspective projection mapping eye space to clip
        /// space: Mat4.Perspective(FieldOfViewDegrees * radians, aspect, near, far), where near
        /// is the larger of (Distance - SceneRadius * 1.5) and (SceneRadius * 0.005),
        /// and far is Distance + SceneRadius * 3 (kept greater than near). aspect is viewport
        /// width over height.
        /// </summary>
        /// <param name="aspect">Viewport width divided by height; &lt;= 0 or NaN falls back to 1.0.</param>
        public Mat4 ProjectionMatrix(double aspect)
        {
            if (aspect <= 0d || double.IsNaN(aspect))
            {
                aspect = 1d;
            }

            const double degToRad = Math.PI / 180d;
            const double minNear = 0.005d;
            double fieldOfView = FieldOfViewDegrees * degToRad;
            // Near sits 1.5 radii in front of the target, just ahead of the nearest scene point.
            // Example: R 1 and Distance 3.82 give near 2.32 and far 6.82.
            double near = Distance - SceneRadius * 1.5d;
            // When the eye is inside or close to the scene sphere, Distance - 1.5R goes to zero or
            // below. The floor keeps near positive, which a perspective projection requires.
            if (near < SceneRadius * minNear)
            {
                near = SceneRadius * minNear;
            }
            double far = Distance + SceneRadius * 3d;
            // This keeps far strictly beyond near even when Distance is tiny relative to the
            // floor.
            if (far <= near * 1.0001d)
            {
                far = near * 1000d;
            }

            return Mat4.Perspective(fieldOfView, aspect, near, far);
        }
    }
}
