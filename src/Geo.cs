/*
 * Builds frozen WPF meshes for a box, a four-sided open wall, a frustum or cylinder, a sphere or
 * dome, and a torus, and makes the colors and materials to shade them. Every builder adds vertices
 * through V, which stores a position together with its normal. It then adds faces through Tri,
 * which orders each triangle so that its front side faces the way its vertex normals point, so
 * builders can list corners in either order. Mat layers diffuse, optional specular and optional
 * emissive materials, and Glow pairs diffuse with emissive in one color.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace T.Portable.Controls
{
    /// <summary>3D primitive builders with per-vertex normals + 3dmax-style plastic/metal materials.</summary>
    static class Geo
    {
        /// <summary>
        /// Needs normals already stored at a, b and c, which V guarantees. If the cross-product
        /// face normal points against the summed vertex normals, b and c are swapped so the
        /// triangle's counter-clockwise front side faces outward.
        /// </summary>
        public static void Tri(MeshGeometry3D m, int a, int b, int c)
        {
            // choose winding so the face normal agrees with the summed vertex normals
            var p0 = m.Positions[a]; var p1 = m.Positions[b]; var p2 = m.Positions[c];
            // Example: corners (0,0,0), (1,0,0), (0,1,0) give fn = (0,0,1); with -Z normals the
            // dot product is negative, so the order stored is a, c, b.
            var fn = Vector3D.CrossProduct(p1 - p0, p2 - p0); var nAvg = m.Normals[a] + m.Normals[b] + m.Normals[c];
            m.TriangleIndices.Add(a);
            if (Vector3D.DotProduct(fn, nAvg) < 0) { m.TriangleIndices.Add(c); m.TriangleIndices.Add(b); }
            else { m.TriangleIndices.Add(b); m.TriangleIndices.Add(c); }
        }
        /// <summary>
        /// Returns the new vertex's index and keeps Positions and Normals the same length, which
        /// Tri relies on.
        /// </summary>
        public static int V(MeshGeometry3D m, double x, double y, double z, Vector3D n)
        { m.Positions.Add(new Point3D(x, y, z)); m.Normals.Add(n); return m.Positions.Count - 1; }

        /// <summary>
        /// Gives each face its own four vertices, 24 in all, so normals stay flat and edges look
        /// sharp; 12 triangles.
        /// </summary>
        public static MeshGeometry3D Box(double sx, double sy, double sz, double cx = 0, double cy = 0, double cz = 0)
        {
            var m = new MeshGeometry3D();
            void Face(Vector3D n, double[] p)
            {
                // s is the face's first vertex; the quad is split along the diagonal s to s+2.
                int s = m.Positions.Count;
                for (int i = 0; i < 4; i++) V(m, cx + p[i * 3], cy + p[i * 3 + 1], cz + p[i * 3 + 2], n);
                Tri(m, s, s + 1, s + 2); Tri(m, s, s + 2, s + 3);
            }
            double x=sx/2,y=sy/2,z=sz/2;
            Face(new Vector3D(1,0,0),  new double[]{ x,-y,-z,  x,y,-z,  x,y,z,  x,-y,z });
            Face(new Vector3D(-1,0,0), new double[]{-x,-y,-z, -x,-y,z, -x,y,z, -x,y,-z});
            Face(new Vector3D(0,1,0),  new double[]{-x,y,-z,  -x,y,z,  x,y,z,  x,y,-z });
            Face(new Vector3D(0,-1,0), new double[]{-x,-y,-z,  x,-y,-z, x,-y,z, -x,-y,z});
            Face(new Vector3D(0,0,1),  new double[]{-x,-y,z,   x,-y,z,  x,y,z,  -x,y,z });
            Face(new Vector3D(0,0,-1), new double[]{-x,-y,-z, -x,y,-z,  x,y,-z,  x,-y,-z});
            m.Freeze(); return m;
        }

        // hollow box: 4 walls only (no floor, no caps) — 3dmax rectangular plate
        public static MeshGeometry3D Walls(double x0,double x1,double z0,double z1,double y0,double y1)
        {
            // Outward normals on four quads from y0 to y1, 16 vertices; the top and bottom stay
            // open.
            var m=new MeshGeometry3D();
            void Q(Vector3D n,double ax,double az,double bx,double bz)
            { int s=m.Positions.Count; V(m,ax,y0,az,n);V(m,bx,y0,bz,n);V(m,bx,y1,bz,n);V(m,ax,y1,az,n); Tri(m,s,s+1,s+2);Tri(m,s,s+2,s+3); }
            Q(new Vector3D(0,0,1), x0,z1, x1,z1);
            Q(new Vector3D(0,0,-1), x0,z0, x1,z0);
            Q(new Vector3D(1,0,0), x1,z0, x1,z1);
            Q(new Vector3D(-1,0,0), x0,z0, x0,z1);
            m.Freeze(); return m;
        }

        public static MeshGeometry3D Frustum(double rb, double rt, double h, int n, double cx = 0, double cy = 0, double cz = 0, bool caps = true)
        {
            var m = new MeshGeometry3D();
            void Cap(double v, double yy, double ny)
            {
                // A radius of zero or less skips the cap, so a cone with rt = 0 gets only a bottom
                // disc.
                if (v <= 0) return;
                var nn = new Vector3D(0, ny, 0);
                // The rim has n+1 vertices because angle 2π repeats angle 0, which closes the fan.
                int c = V(m, cx, yy, cz, nn); int s = m.Positions.Count;
                for (int i = 0; i <= n; i++) { double a = 2 * Math.PI * i / n; V(m, cx + v * Math.Cos(a), yy, cz + v * Math.Sin(a), nn); }
                for (int i = 0; i < n; i++) Tri(m, c, s + i, s + i + 1);
            }
            // h must be nonzero. Example: rb = 1, rt = 0.5, h = 1 gives slope 0.5, so the side
            // normal tilts upward to match the inward-leaning wall.
            double y0 = cy - h / 2, y1 = cy + h / 2, slope = (rb - rt) / h;
            // Interleaved layout: index 2i is the bottom and 2i+1 the top of column i, and the
            // seam column is duplicated.
            for (int i = 0; i <= n; i++)
            {
                double a = 2 * Math.PI * i / n, ca = Math.Cos(a), sa = Math.Sin(a);
                var nn = new Vector3D(ca, slope, sa); nn.Normalize();
                V(m, cx + rb * ca, y0, cz + rb * sa, nn);
                V(m, cx + rt * ca, y1, cz + rt * sa, nn);
            }
            for (int i = 0; i < n; i++)
            {
                // a and b are column i, c and d are column i+1; together they make one side quad.
                int a = 2 * i, b = a + 1, c = a + 2, d = a + 3;
                Tri(m, a, d, c); Tri(m, a, b, d);
            }
            if (caps) { Cap(rb, y0, -1); Cap(rt, y1, 1); }
            m.Freeze(); return m;
        }

        /// <summary>
        /// Equal radii give slope 0, so side normals are horizontal; both caps are drawn.
        /// </summary>
        public static MeshGeometry3D Cyl(double r, double h, int n = 16, double cx = 0, double cy = 0, double cz = 0) { return Frustum(r, r, h, n, cx, cy, cz); }

        /// <summary>
        /// Row v = 0 is the +Y pole, and rows run down to polar angle vMax; vMax = π/2 gives an
        /// open dome over +Y. The unit vector n serves as both normal and direction to the
        /// position.
        /// </summary>
        public static MeshGeometry3D Sphere(double r, int nu = 20, int nv = 14, double cx = 0, double cy = 0, double cz = 0, double vMax = Math.PI)
        {
            var m = new MeshGeometry3D();
            for (int v = 0; v <= nv; v++)
            {
                double vv = vMax * v / nv;
                double sv = Math.Sin(vv), cv = Math.Cos(vv);
                for (int u = 0; u <= nu; u++)
                {
                    double uu = 2 * Math.PI * u / nu;
                    var n = new Vector3D(sv * Math.Cos(uu), cv, sv * Math.Sin(uu));
                    V(m, cx + r * n.X, cy + r * n.Y, cz + r * n.Z, n);
                }
            }
            // Each ring holds nu+1 vertices because of the duplicated seam; b is a's vertex in the
            // next ring.
            int row = nu + 1;
            for (int v = 0; v < nv; v++) for (int u = 0; u < nu; u++)
            { int a = v * row + u, b = (v + 1) * row + u; Tri(m, a, b, b + 1); Tri(m, a, b + 1, a + 1); }
            m.Freeze(); return m;
        }

        /// <summary>
        /// The ring of radius R lies around the Y axis, and each normal points from the tube's
        /// center circle outward.
        /// </summary>
        public static MeshGeometry3D Torus(double R, double r, int nu = 36, int nv = 8, double cx = 0, double cy = 0, double cz = 0)
        {
            var m = new MeshGeometry3D();
            for (int u = 0; u <= nu; u++)
            {
                double uu = 2 * Math.PI * u / nu; double cu = Math.Cos(uu), su = Math.Sin(uu);
                for (int v = 0; v <= nv; v++)
                {
                    double vv = 2 * Math.PI * v / nv; double cvv = Math.Cos(vv), svv = Math.Sin(vv);
                    var n = new Vector3D(cvv * cu, svv, cvv * su);
                    V(m, cx + (R + r * cvv) * cu, cy + r * svv, cz + (R + r * cvv) * su, n);
                }
            }
            // Same grid indexing as Sphere, with rings of nv+1 vertices along u.
            int row = nv + 1;
            for (int u = 0; u < nu; u++) for (int v = 0; v < nv; v++)
            { int a = u * row + v, b = (u + 1) * row + v; Tri(m, a, b, b + 1); Tri(m, a, b + 1, a + 1); }
            m.Freeze(); return m;
        }

        /// <summary>
        /// Takes 0xRRGGBB and ignores bits above 24; 0x336699 gives R 0x33, G 0x66, B 0x99.
        /// </summary>
        public static Color C(uint rgb, byte a = 255)
            => Color.FromArgb(a, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

        /// <summary>
        /// k is clamped to [0,1] and the result is opaque; 0x808080 with k = 0.5 gives 64 in each
        /// channel.
        /// </summary>
        public static Color Scale(uint rgb, double k)
        {
            k = Math.Max(0, Math.Min(1, k));
            var c = C(rgb);
            return Color.FromRgb((byte)(c.R * k), (byte)(c.G * k), (byte)(c.B * k));
        }
        /// <summary>
        /// Truncates, so k = 0.5 gives 127.
        /// </summary>
        public static Color Gray(double k) { byte b = (byte)(255 * Math.Max(0, Math.Min(1, k))); return Color.FromRgb(b, b, b); }

        // 3dmax Color Map + Shininess → DiffuseMaterial + SpecularMaterial(tight Blinn).
        public static Material Mat(uint rgb, double spec = 0.30, byte alpha = 255, Brush emissive = null)
        {
            // spec 0.30 gives gray 76 at specular power 40. When an emissive brush is passed, the
            // group is returned unfrozen with that brush added as given.
            var mg = new MaterialGroup();
            mg.Children.Add(new DiffuseMaterial(new SolidColorBrush(C(rgb, alpha))));
            if (spec > 0)
            {
                byte s = (byte)(255 * spec);
                mg.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(alpha, s, s, s)), 40));
            }
            if (emissive != null) mg.Children.Add(new EmissiveMaterial(emissive)); else mg.Freeze();
            return mg;
        }

        // Self-lit "lamp" material (LED/stroke): diffuse + emissive in the same color
        public static Material Glow(uint rgb, byte alpha = 255)
        {
            // Emissive in the same color keeps the surface visible in its color whatever the
            // lighting.
            var c = C(rgb, alpha);
            var mg = new MaterialGroup
            {
                Children = { new DiffuseMaterial(new SolidColorBrush(c)),
                             new EmissiveMaterial(new SolidColorBrush(c)) }
            };
            mg.Freeze(); return mg;
        }
    }
}
