/*
 * Checks what selecting a job does to its perimeters once the plug-in is loaded. A perimeter
 * flagged as not buffered is expected to grow by the largest buffer configured for its class and
 * to have its flag cleared. That happens only while a topic of the job has editable features and
 * the plug-in is still loaded. Each test seeds job 7 through InsertJob before Load, because the
 * connection reads the feature classes only when it is built. It then selects the job and reads
 * row 1 of tb_job_perimeter back through AssertPerimeter.
 */
using System;
using System.IO;
using Xunit;

namespace Autodesk.Map.IM.JobPerimeterLocator.Tests
{
	public class BufferingTests : DatabaseTest
	{
		/// <summary>
		/// Job 7: a topic whose class 10 maps to perimeter class 20 with buffers 2 and 5, and an unbuffered 10 x 10 perimeter of class 20.
		/// </summary>
		private static void InsertJob(int editable)
		{
			// The trailing 1 goes into the column AssertPerimeter reads as is_not_buffered,
			// marking the 10 x 10 square as still unbuffered.
			Sql("INSERT INTO tb_dictionary VALUES (10, 'PIPE', 20), (20, 'PIPE_PERIMETER', NULL);" +
				"INSERT INTO tb_job_topic VALUES (1, 7, " + editable + "); INSERT INTO tb_job_fclass VALUES (1, 10);" +
				"INSERT INTO tb_job_dictionary VALUES (10, 20, 2), (10, 20, 5);" +
				"INSERT INTO tb_job_perimeter VALUES (1, 7, 2, NULL, 20, ST_AsBinary(ST_GeomFromText('" + Square(0, 0, 10) + "')), 1)");
		}

		private static void AssertPerimeter(double area, object flag)
		{
			object[] row = Sql("SELECT geom, is_not_buffered FROM tb_job_perimeter WHERE id = 1")[0];
			// The tolerance of 1.0 absorbs the buffer's arcs being drawn as segments: a 10 x 10
			// square buffered by 5 has exactly 100 + 40 * 5 + 25π ≈ 378.5, a little more than the
			// segmented shape.
			Assert.Equal(area, Shape(row[0]).Area, 1.0);
			// DBNull means the flag was cleared; an untouched flag reads back through
			// MySqlConnector as sbyte 1.
			Assert.Equal(flag, row[1]);
		}

		[Fact]
		public void SelectingJobBuffersItsUnbufferedPerimetersByLargestBuffer()
		{
			InsertJob(1);
			Load();
			Assert.Same(PlugIn, Connection.PerimeterCalculator);
			Connection.SelectJob(7);
			// Buffer 5 wins over 2: 100 + 200 + 25π ≈ 378.5, where buffer 2 would give 100 + 80 +
			// 4π ≈ 192.6.
			AssertPerimeter(100 + 200 + 25 * Math.PI, DBNull.Value);
			// Selecting again must leave the area unchanged, so a cleared flag keeps a perimeter
			// from being buffered twice.
			Connection.SelectJob(7);
			AssertPerimeter(100 + 200 + 25 * Math.PI, DBNull.Value);
		}

		[Fact]
		public void NothingIsBufferedWithoutEditableTopicOrAfterUnload()
		{
			InsertJob(0);
			Load();
			Connection.SelectJob(7);
			// With the only topic not editable, the square keeps area 100 and its flag.
			AssertPerimeter(100, (sbyte)1);
			Sql("UPDATE tb_job_topic SET features_editable = 1");
			// The topic is made editable before unloading, so an unchanged perimeter afterwards
			// can only come from the unload having detached the plug-in.
			PlugIn.OnUnload(this, EventArgs.Empty);
			Assert.Null(Connection.PerimeterCalculator);
			Connection.SelectJob(7);
			AssertPerimeter(100, (sbyte)1);
		}

		[Fact]
		public void DatabaseErrorGoesToMessageBoxAndLeavesPerimeter()
		{
			InsertJob(1);
			Sql("CREATE TRIGGER refuse BEFORE UPDATE ON tb_job_perimeter FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'perimeters are locked'");
			Load();
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			// Application.MessageBox writes to the console, so the trigger's message lands in
			// output; SelectJob is expected to return normally rather than throw.
			Connection.SelectJob(7);
			Console.SetOut(console);
			Assert.Contains("perimeters are locked", output.ToString());
			AssertPerimeter(100, (sbyte)1);
		}
	}
}
