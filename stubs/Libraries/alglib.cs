// Stand-in for ALGLIB's derivative-free minimiser (not served by any package registry here): a Nelder–Mead
// simplex search whose trial points are projected onto the bound box, with the stop conditions, progress
// callback and results the 6DOF+ calibration uses.
#pragma warning disable CS8981 // the lower-case type names are the ones the callers use
public class alglib
{
    public delegate void ndimensional_fvec(double[] arg, double[] fi, object obj);
    public delegate void ndimensional_rep(double[] arg, double func, object obj);

    public class mindfstate
    {
        internal double[] x0;
        internal double[] scale;
        internal double[] lower;
        internal double[] upper;
        internal int maxIterations;
        internal bool robust;
        internal double epsf;
        internal bool xrep;
        internal volatile bool terminationRequested;
        internal double[] bestX;
        internal double bestF;
    }

    public class mindfreport
    {
        // Best function value found.
        public double f;
    }

    public static void mindfcreate(double[] x, out mindfstate state)
    {
        state = new mindfstate
        {
            x0 = (double[])x.Clone(),
            scale = Enumerable.Repeat(1.0, x.Length).ToArray(),
            lower = Enumerable.Repeat(double.NegativeInfinity, x.Length).ToArray(),
            upper = Enumerable.Repeat(double.PositiveInfinity, x.Length).ToArray(),
        };
    }

    // Initial simplex step per variable.
    public static void mindfsetscale(mindfstate state, double[] s)
    {
        state.scale = (double[])s.Clone();
    }

    // Iteration budget (called epochs by the real library's evolutionary solver).
    public static void mindfsetalgogdemo(mindfstate state, int epochs)
    {
        state.maxIterations = epochs;
    }

    // Robust profile: a converged simplex is rebuilt around the best point until a rebuild no longer improves it.
    public static void mindfsetgdemoprofilerobust(mindfstate state)
    {
        state.robust = true;
    }

    // Converged when the simplex values span at most epsf * max(1, |best|).
    public static void mindfsetcondf(mindfstate state, double epsf)
    {
        state.epsf = epsf;
    }

    public static void mindfsetbc(mindfstate state, double[] bndl, double[] bndu)
    {
        state.lower = (double[])bndl.Clone();
        state.upper = (double[])bndu.Clone();
    }

    // Whether rep is called after every iteration with the best point so far.
    public static void mindfsetxrep(mindfstate state, bool needxrep)
    {
        state.xrep = needxrep;
    }

    // Safe to call from inside the callbacks; the search stops after the current iteration.
    public static void mindfrequesttermination(mindfstate state)
    {
        state.terminationRequested = true;
    }

    public static void mindfoptimize(mindfstate state, ndimensional_fvec fvec, ndimensional_rep rep, object obj)
    {
        int n = state.x0.Length;
        double[] arg = new double[n];
        double[] fi = new double[1];
        double[][] p = new double[n + 1][];
        double[] f = new double[n + 1];
        state.bestF = double.PositiveInfinity;
        state.terminationRequested = false;

        double[] Project(double[] x)
        {
            double[] projected = new double[n];
            for (int d = 0; d < n; d++)
                projected[d] = Math.Clamp(x[d], state.lower[d], state.upper[d]);
            return projected;
        }

        double Evaluate(double[] x)
        {
            x.CopyTo(arg, 0);
            fvec(arg, fi, obj);
            if (fi[0] < state.bestF)
            {
                state.bestF = fi[0];
                state.bestX = (double[])x.Clone();
            }
            return fi[0];
        }

        // Simplex: the center plus one step of scale[d] along each axis, towards the farther bound.
        void BuildSimplex(double[] center)
        {
            for (int i = 0; i <= n; i++)
            {
                p[i] = Project(center);
                if (i > 0)
                {
                    int d = i - 1;
                    double step = state.upper[d] - p[i][d] >= p[i][d] - state.lower[d] ? state.scale[d] : -state.scale[d];
                    p[i][d] = Math.Clamp(p[i][d] + step, state.lower[d], state.upper[d]);
                }
                f[i] = Evaluate(p[i]);
            }
        }

        BuildSimplex(state.x0);
        double fAtBuild = double.PositiveInfinity;
        double[] centroid = new double[n];
        for (int iteration = 0; iteration < state.maxIterations && !state.terminationRequested; iteration++)
        {
            Array.Sort(f, p);
            double tolerance = state.epsf * Math.Max(1, Math.Abs(f[0]));
            if (f[n] - f[0] <= tolerance)
            {
                if (!state.robust || fAtBuild - f[0] <= tolerance)
                    break;
                fAtBuild = f[0];
                BuildSimplex(p[0]);
            }
            else
            {
                Array.Clear(centroid);
                for (int i = 0; i < n; i++)
                    for (int d = 0; d < n; d++)
                        centroid[d] += p[i][d] / n;

                // Point on the line from the centroid through the worst vertex: t = -1 reflects, -2 expands,
                // -0.5 / 0.5 contract outside / inside.
                double[] Along(double t)
                {
                    double[] x = new double[n];
                    for (int d = 0; d < n; d++)
                        x[d] = centroid[d] + t * (p[n][d] - centroid[d]);
                    return Project(x);
                }

                double[] xr = Along(-1);
                double fr = Evaluate(xr);
                if (fr < f[0])
                {
                    double[] xe = Along(-2);
                    double fe = Evaluate(xe);
                    (p[n], f[n]) = fe < fr ? (xe, fe) : (xr, fr);
                }
                else if (fr < f[n - 1])
                {
                    (p[n], f[n]) = (xr, fr);
                }
                else
                {
                    bool outside = fr < f[n];
                    double[] xc = Along(outside ? -0.5 : 0.5);
                    double fc = Evaluate(xc);
                    if (fc < (outside ? fr : f[n]))
                    {
                        (p[n], f[n]) = (xc, fc);
                    }
                    else
                    {
                        // Shrink towards the best vertex (stays inside the box, which is convex).
                        for (int i = 1; i <= n; i++)
                        {
                            for (int d = 0; d < n; d++)
                                p[i][d] = p[0][d] + 0.5 * (p[i][d] - p[0][d]);
                            f[i] = Evaluate(p[i]);
                        }
                    }
                }
            }

            if (state.xrep)
                rep((double[])state.bestX.Clone(), state.bestF, obj);
        }
    }

    public static void mindfresults(mindfstate state, out double[] x, out mindfreport rep)
    {
        x = (double[])state.bestX.Clone();
        rep = new mindfreport { f = state.bestF };
    }
}
