/*
 * Holds the data for placing schedule blocks. Placement fixes a target space, a top-left corner,
 * unit-length axes and a scale. LinkedBlock describes one block by its id, name, height in inches
 * and whether it was placed. It also carries id lists that internal code fills in later.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ScheduleLink.AutoCad.Linking
{
    /// <summary>Where a schedule goes, and how it is set there.</summary>
    public sealed class Placement
    {
        public Placement(ObjectId spaceId, Point3d topLeft, Vector3d xAxis, Vector3d yAxis,
                         Vector3d normal, double scale)
        {
            SpaceId = spaceId;
            TopLeft = topLeft;
            // The axes are normalized so that Down moves exactly the given distance. With YAxis
            // (0,2,0) and TopLeft (0,10,0), Down(3) gives (0,7,0). Scale is stored unchanged.
            XAxis = xAxis.GetNormal();
            YAxis = yAxis.GetNormal();
            Normal = normal.GetNormal();
            Scale = scale;
        }

        public ObjectId SpaceId { get; }
        public Point3d TopLeft { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d Normal { get; }
        public double Scale { get; }

        /// <summary>The point the given distance below the top-left corner, along the Y axis.</summary>
        public Point3d Down(double drawingUnits) => TopLeft - YAxis * drawingUnits;
    }

    /// <summary>One linked schedule block.</summary>
    public sealed class LinkedBlock
    {
        internal LinkedBlock(ObjectId blockId, string name, double heightInches, bool placed)
        {
            BlockId = blockId;
            Name = name;
            HeightInches = heightInches;
            Placed = placed;
        }

        public ObjectId BlockId { get; }
        public string Name { get; }
        public double HeightInches { get; }
        public bool Placed { get; }

        /// <summary>
        /// Both lists start as empty arrays, so readers never see null before internal code assigns
        /// them.
        /// </summary>
        public IReadOnlyList<ObjectId> AllBlockIds { get; internal set; } = Array.Empty<ObjectId>();
        public IReadOnlyList<(ObjectId ExplodedFrom, string NewName)> Replaced { get; internal set; } =
            Array.Empty<(ObjectId, string)>();
    }
}
