/*
 * Drives the plug-in's perimeter calculator the way the host does after polygons are picked, and
 * checks the rows it leaves in tb_job_perimeter for job 7. Three rows are expected. The first is a
 * default perimeter (type 1) equal to the union of the picked polygons. The second is a topology
 * perimeter (type 2, topology 5, class 30) that adds the area topology's polygons overlapping that
 * union. The third is a type 2 perimeter of class 31 for PIPE. Each type 2 perimeter grows by its
 * class's largest buffer. A second run replaces rows rather than adding them, and a database
 * failure leaves the table empty.
 */
using System.Linq;
using Autodesk.Map.IM.Data;
using Autodesk.Map.IM.Data.Jobs3;
using Autodesk.Map.IM.Graphic;
using NetTopologySuite.IO;
using Xunit;
using NG = NetTopologySuite.Geometries;

namespace Autodesk.Map.IM.JobPerimeterLocator.Tests
{
	public class PerimeterCreationTests : DatabaseTest
	{
		/// <summary>
		/// Job 7: topic 1 holds PARCEL, the defining class of area topology 5 (polygons in PARCEL_POLYGON, perimeter class 30, buffers 1 and 3);
		/// topic 2 holds PIPE (perimeter class 31, buffer 2). PARCEL_POLYGON has a polygon that overlaps the job's squares, one that touches them and one far off.
		/// </summary>
		private void LoadJob(bool withAreaTopology)
		{
			// Topic 1 gets PARCEL only when withAreaTopology is set; otherwise nothing in the job
			// touches topology 5. Square(18, 2, 6) overlaps the union 0..20 x 0..10 in 18..20 x
			// 2..8, Square(-5, 0, 5) shares only the edge x = 0, and Square(100, 100, 5) lies
			// apart.
			Sql("INSERT INTO tb_dictionary VALUES (10, 'PARCEL', 30), (11, 'PARCEL_POLYGON', NULL), (12, 'PIPE', 31), (30, 'PARCEL_PERIMETER', NULL), (31, 'PIPE_PERIMETER', NULL);" +
				"INSERT INTO tb_topology VALUES (5, 'Area', 10, 11); INSERT INTO tb_job_topic VALUES (1, 7, 1), (2, 7, 1);" +
				"INSERT INTO tb_job_fclass VALUES (2, 12)" + (withAreaTopology ? ", (1, 10);" : ";") +
				"INSERT INTO tb_job_dictionary VALUES (10, 30, 1), (10, 30, 3), (12, 31, 2);" +
				"INSERT INTO tb_feature (f_class_id, geom) VALUES (11, ST_AsBinary(ST_GeomFromText('" + Square(18, 2, 6) + "')))," +
				"(11, ST_AsBinary(ST_GeomFromText('" + Square(-5, 0, 5) + "'))), (11, ST_AsBinary(ST_GeomFromText('" + Square(100, 100, 5) + "')))");
			Load();
			// Selecting the job sets Jobs.Selected, whose ID JobPerimeter.Create writes into each
			// new row.
			Connection.SelectJob(7);
		}

		private void InsertPerimeter(params string[] squares)
		{
			FeatureList features = new FeatureList();
			features.AddRange(squares.Select(square => new Feature { Geometry = Geometry.Create(new WKTReader().Read(square)) }));
			// This is the calculator the plug-in registered on load.
			Connection.PerimeterCalculator.InsertPerimeter(features, Connection);
		}

		private static void AssertPerimeter(int type, long topology, long featureClass, NG.Geometry expected)
		{
			// Single fails unless exactly one row matches, so duplicates fail as well as a missing
			// row; -1 stands for NULL through COALESCE.
			object[] row = Sql("SELECT geom FROM tb_job_perimeter WHERE job_id = 7 AND perimeter_type = " + type +
				" AND COALESCE(topology_id, -1) = " + topology + " AND COALESCE(f_class_id, -1) = " + featureClass).Single();
			// A symmetric difference under 0.01 accepts equal shapes that differ only in vertex
			// order or start point.
			Assert.True(Shape(row[0]).SymmetricDifference(expected).Area < 0.01);
		}

		private static NG.Geometry Shape(string wkt)
		{
			return new WKTReader().Read(wkt);
		}

		[Fact]
		public void CreatesDefaultTopologyAndClassPerimetersFromSelectedPolygons()
		{
			LoadJob(true);
			InsertPerimeter(Square(0, 0, 10), Square(10, 0, 10));
			NG.Geometry joint = Shape("POLYGON ((0 0, 20 0, 20 10, 0 10, 0 0))");
			// The two adjacent squares must merge into one Polygon, not a MultiPolygon of two
			// parts.
			Assert.IsType<NG.Polygon>(Shape(Sql("SELECT geom FROM tb_job_perimeter WHERE perimeter_type = 1").Single()[0]));
			AssertPerimeter(1, -1, -1, joint);
			// Buffer 3 is the larger of PARCEL's buffers 1 and 3; the touching and the far polygon
			// stay out of the union.
			AssertPerimeter(2, 5, 30, joint.Union(Shape(Square(18, 2, 6))).Buffer(3));
			AssertPerimeter(2, -1, 31, joint.Buffer(2));
			Assert.Equal(3L, Sql("SELECT COUNT(*) FROM tb_job_perimeter")[0][0]);
		}

		[Fact]
		public void SecondRunUpdatesThePerimeters()
		{
			LoadJob(true);
			InsertPerimeter(Square(0, 0, 10), Square(10, 0, 10));
			InsertPerimeter(Square(50, 50, 10));
			// The new square overlaps no PARCEL_POLYGON polygon, so the topology perimeter is just
			// the square buffered by 3; a count still of 3 shows the rows were updated rather than
			// added.
			AssertPerimeter(1, -1, -1, Shape(Square(50, 50, 10)));
			AssertPerimeter(2, 5, 30, Shape(Square(50, 50, 10)).Buffer(3));
			AssertPerimeter(2, -1, 31, Shape(Square(50, 50, 10)).Buffer(2));
			Assert.Equal(3L, Sql("SELECT COUNT(*) FROM tb_job_perimeter")[0][0]);
		}

		[Fact]
		public void JobWithoutAreaTopologyGetsDefaultAndClassPerimeters()
		{
			LoadJob(false);
			InsertPerimeter(Square(0, 0, 10));
			AssertPerimeter(1, -1, -1, Shape(Square(0, 0, 10)));
			AssertPerimeter(2, -1, 31, Shape(Square(0, 0, 10)).Buffer(2));
			// No topic holds PARCEL, so no topology perimeter is made and only 2 rows exist.
			Assert.Equal(2L, Sql("SELECT COUNT(*) FROM tb_job_perimeter")[0][0]);
		}

		[Fact]
		public void DatabaseErrorRollsBackAndThrows()
		{
			LoadJob(true);
			// The trigger refuses only type 2 rows, so the default row may be written before the
			// failure; an empty table afterwards shows the whole creation was rolled back.
			Sql("CREATE TRIGGER refuse BEFORE INSERT ON tb_job_perimeter FOR EACH ROW IF NEW.perimeter_type = 2 THEN SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'no topology perimeters'; END IF");
			Assert.Throws<JobPerimeterCreationException>(() => InsertPerimeter(Square(0, 0, 10), Square(10, 0, 10)));
			Assert.Empty(Sql("SELECT id FROM tb_job_perimeter"));
		}
	}
}
