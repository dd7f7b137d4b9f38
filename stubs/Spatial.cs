// Stand-in for the host's geometry and spatial services, on NetTopologySuite, and its service registry.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Data.Spatial_Mask;
using Autodesk.Map.IM.Data.SpatialQueryService;
using Autodesk.Map.IM.Graphic;
using NetTopologySuite.IO;
using NetTopologySuite.Operation.Union;
using NG = NetTopologySuite.Geometries;

namespace Autodesk.Map.IM.Graphic
{
	public class Geometry
	{
		protected Geometry(NG.Geometry shape)
		{
			Shape = shape;
		}

		public NG.Geometry Shape { get; }

		public static Geometry Create(NG.Geometry shape)
		{
			return shape is NG.Polygon ? new Polygon(shape) : shape is NG.MultiPolygon ? new MultiPolygon(shape) : new Geometry(shape);
		}

		internal static Geometry FromWkb(byte[] wkb)
		{
			return Create(new WKBReader().Read(wkb));
		}
	}

	public class Polygon : Geometry
	{
		internal Polygon(NG.Geometry shape) : base(shape)
		{
		}
	}

	public class MultiPolygon : Geometry
	{
		internal MultiPolygon(NG.Geometry shape) : base(shape)
		{
		}
	}
}

namespace Autodesk.Map.IM.SpatialService
{
	public interface ISpatialService
	{
		double SDOTolerance { get; set; }

		Geometry BufferPolygon(Geometry geometry, double buffer);

		Geometry UnionPolygon(List<Geometry> geometries);
	}

	public class TopologySuiteSpatialService : ISpatialService
	{
		public double SDOTolerance { get; set; }

		public Geometry BufferPolygon(Geometry geometry, double buffer)
		{
			return Geometry.Create(geometry.Shape.Buffer(buffer));
		}

		public Geometry UnionPolygon(List<Geometry> geometries)
		{
			return Geometry.Create(UnaryUnionOp.Union(geometries.Select(geometry => geometry.Shape)));
		}
	}
}

namespace Autodesk.Map.IM.Data.Spatial_Mask
{
	public class Struct
	{
		public bool OverlapByIntersect { get; set; }

		public bool Covers { get; set; }

		public bool CoveredBy { get; set; }

		public bool Inside { get; set; }

		public bool Contains { get; set; }

		public bool Equal { get; set; }

		internal bool Relates(NG.Geometry feature, NG.Geometry perimeter)
		{
			return OverlapByIntersect && feature.Overlaps(perimeter) || Covers && feature.Covers(perimeter) || CoveredBy && feature.CoveredBy(perimeter)
				|| Inside && feature.Within(perimeter) || Contains && feature.Contains(perimeter) || Equal && feature.EqualsTopologically(perimeter);
		}
	}

	public class SdoRelateParameter
	{
		public SdoRelateParameter(Struct mask)
		{
			Mask = mask;
		}

		public Struct Mask { get; }
	}
}

namespace Autodesk.Map.IM.Data.SpatialQueryService
{
	public interface ISpatialQueryService
	{
		FeatureList GetFeaturesInteractedWithPerimeter(FeatureClass featureClass, long jobID, int perimeterType, SdoRelateParameter parameter, bool option);
	}

	public class DatabaseSpatialQueryService : ISpatialQueryService
	{
		public FeatureList GetFeaturesInteractedWithPerimeter(FeatureClass featureClass, long jobID, int perimeterType, SdoRelateParameter parameter, bool option)
		{
			NG.Geometry perimeter = new Job(featureClass.Connection, jobID).GetJobPerimeter((PerimeterType)perimeterType).Geometry.Shape;
			FeatureList features = new FeatureList();
			foreach (object[] row in featureClass.Connection.Sql("SELECT geom FROM tb_feature WHERE f_class_id = :p0", featureClass.ID).ExecuteReader().Rows)
			{
				Geometry geometry = Geometry.FromWkb((byte[])row[0]);
				if (parameter.Mask.Relates(geometry.Shape, perimeter))
				{
					features.Add(new Feature { Geometry = geometry });
				}
			}
			return features;
		}
	}
}

namespace Autodesk.Map.IM.Services
{
	public class ServiceRegistry : Dictionary<Type, object>
	{
		public static ServiceRegistry GlobalServices { get; } = new ServiceRegistry { { typeof(ISpatialQueryService), new DatabaseSpatialQueryService() } };

		public object GetService(Type type)
		{
			return this.GetValueOrDefault(type);
		}
	}
}
