/*
 * Static helpers for range, median, mean, sums, population standard deviation and Pearson
 * correlation over arrays. The higher-level results are built from Sum, SumSquared and Average.
 */
using System;
using System.Collections;

namespace Zenlefen.Utilities {
	public static class ZenlefenStats {

		public static void Range(uint[  ] data, out uint max, out uint min) {
			// On an empty array the starting values are returned unchanged: min at MaxValue, max
			// at 0.
			min = uint.MaxValue;
			max = 0;
			foreach(uint datum in data) { min=Math.Min(min, datum); max=Math.Max(max, datum); }
		}
		public static void Range(int [  ] data, out int max, out int min) {
			min = int.MaxValue;
			max = int.MinValue;
			foreach(int datum in data)  { min=Math.Min(min, datum); max=Math.Max(max, datum); }
		}
		public static void Range(double[] data, out double max, out double min) {
			min = double.MaxValue;
			max = double.MinValue;
			foreach(double datum in data)  { min=Math.Min(min, datum); max=Math.Max(max, datum); }
		}
		public static void Range(float[] data, out float max, out float min) {
			min = float.MaxValue;
			max = float.MinValue;
			foreach(float datum in data)  { min=Math.Min(min, datum); max=Math.Max(max, datum); }
		}
		/// <summary>
		/// Sorts a copy and takes index Count/2, so an even count gives the upper middle value:
		/// {1,2,3,4} gives 3. An empty array throws.
		/// </summary>
		public static int Median(int[  ] data) {
			ArrayList aList = new ArrayList(data);
			aList.Sort();
			return (int)aList[aList.Count/2];
		}
		public static double Median(double[  ] data) {
			ArrayList aList = new ArrayList(data);
			aList.Sort();
			return (double)aList[aList.Count/2];
		}

		public static double Average(int[ ] data) {
			// Sum returns double, so the division is floating point; an empty array yields NaN.
			return Sum(data) / data.Length;
		}
		public static double Average(double[ ] data) {
			return Sum(data) / data.Length;
		}
		public static float Average(float[ ] data) {
			return Sum(data) / data.Length;
		}

		/// <summary>
		/// Accumulates in double, so large int totals don't wrap.
		/// </summary>
		public static double Sum(int[ ] data) {
			int len = data.Length;
			double sum=0;
			for(int i=0; i<len; i++) sum+=data[i];
			return sum;
		}
		
		public static double Sum(byte[] data) {
			int len = data.Length;
			double sum=0;
			for(int i=0; i<len; i++) sum+=data[i];
			return sum;
		}
		
		public static double Sum(double[] data) {
			int len = data.Length;
			double sum=0;
			for(int i=0; i<len; i++) sum+=data[i];
			return sum;
		}
		public static float Sum(float[] data) {
			int len = data.Length;
			float sum=0;
			for(int i=0; i<len; i++) sum+=data[i];
			return sum;
		}

		public static double SumSquared(int[ ] data) {
			int len = data.Length;
			double sum=0;
			for(int i=0; i<len; i++) sum+=(double)data[i]*data[i];
			return sum;
		}
		public static double SumSquared(double[ ] data) {
			int len = data.Length;
			double sum=0;
			for(int i=0; i<len; i++) sum+=data[i]*data[i];
			return sum;
		}
		public static float SumSquared(float[ ] data) {
			int len = data.Length;
			float sum=0;
			for(int i=0; i<len; i++) sum+=data[i]*data[i];
			return sum;
		}

		public static double StandardDeviation(int[ ] data) {
			double sumSq = SumSquared(data);
			double avg   = Average(data);
			// Computes E[x²] − mean², dividing by n rather than n−1. Max(0, …) absorbs tiny
			// negative rounding. Example: for {1,2,3}, 14/3 − 4 = 0.667, so the result is 0.816.
			return Math.Sqrt(Math.Max(0, sumSq/data.Length - avg*avg));
		}
		
		public static double StandardDeviation(double[ ] data) {
			double sumSq = SumSquared(data);
			double avg   = Average(data);
			return Math.Sqrt(Math.Max(0, sumSq/data.Length - avg*avg));
		}

		public static void GetMeanAndStandardDeviation(double[] data, out double mean, out double stdDev) {
			double sumSq = SumSquared(data);
			mean = Average(data);
			stdDev = Math.Sqrt(Math.Max(0, sumSq/data.Length - mean*mean));
		}

		public static float StandardDeviation(float[ ] data) {
			float sumSq = SumSquared(data);
			float avg   = Average(data);
			return (float)Math.Sqrt(Math.Max(0, sumSq/data.Length - avg*avg));
		}
		/// <summary>
		/// The b array must be at least as long as a. A constant input makes a standard deviation
		/// zero, and the result is then not finite.
		/// </summary>
		public static double CorrelationCoefficient(double[] a, double[] b) {
			// Pearson r coefficient
			// E[(a-aAvg)(b-bAvg)] / sta * stb
			//
			double aAvg = Average(a);
			double bAvg = Average(b);
			double[] newData = new double[a.Length];
			for(int i = 0; i < newData.Length; i++) {
				newData[i] = (a[i] - aAvg) * (b[i] - bAvg);
			}
			return Average(newData)/(StandardDeviation(a) * StandardDeviation(b));

		}
		public static float CorrelationCoefficient(float[] a, float[] b) {
			// Pearson r coefficient
			// E[(a-aAvg)(b-bAvg)] / sta * stb
			//
			float aAvg = Average(a);
			float bAvg = Average(b);
			float[] newData = new float[a.Length];
			for(int i = 0; i < newData.Length; i++) {
				newData[i] = (a[i] - aAvg) * (b[i] - bAvg);
			}
			return Average(newData)/(StandardDeviation(a) * StandardDeviation(b));

		}
	}
}
