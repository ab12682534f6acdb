using System;
using System.Collections.Generic;
using System.Text;

using Zenlefen.Utilities;


namespace Zenlefen.Probability {

	/// <summary>
	/// An abstract description of general probability functions.
	/// </summary>
	public abstract class ProbabilityDistribution<T>: IDisposable, ICloneable {

		/// <summary>
		/// Get a random sample from this probability distribution
		/// </summary>
		/// <param name="r">The random function to use to create the sample</param>
		/// <returns>The random semple</returns>
		abstract public T  GetSample(Random r);

		/// <summary>
		/// Get the mean value for a ProbabilityDistribution
		/// </summary>
		abstract public T Mean     { get;}

		/// <summary>
		/// Get the standard deviation for a ProbabilityDistribution
		/// </summary>
		abstract public T StdDev   { get;}

		/// <summary>
		/// Get the probability distribution function for this distribution for a given data type T.
		/// We can't use y=p(x) here because we need the function to work for T.
		/// </summary>
		/// <param name="x">The value along the x axis to find the probability for</param>
		abstract public double p(T x);

		abstract public void Dispose();

		/// <summary>
		/// Set the probability density function with random values for this distribution
		/// </summary>
		/// <param name="r">The random function to use to create the data</param>
		abstract public void   InitDistributionAsRandom(Random r);

		/// <summary>
		/// Create a dooplicate , but different object, the same as the thing being cloned.
		/// </summary>
		abstract public object Clone();
	}


	public class TabularIntegerPD: ProbabilityDistribution<int> {

		public int Minimum;
		public int Maximum;
		public int Span;
		
		double[] PDF;
		double PDFSum;

		public TabularIntegerPD(int min, int max) {
			Minimum = min;
			Maximum = max;
			Span    = max-min+1;
			PDF     = new double[Span];
			InitDistributionAsFlat();
		}
		public void DebugSetPDF(int x, double value) {
			PDFSum += (value - PDF[x - Minimum]);
			PDF[x - Minimum] = value;
		}
		public override object Clone() {
			TabularIntegerPD tipd = new TabularIntegerPD(Minimum, Maximum);
			tipd.PDF = (double[])PDF.Clone();
			tipd.PDFSum = PDFSum;
			return tipd;
		}
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append("TIPD(");
			for(int i = Minimum; i <= Maximum; i++) {
				sb.Append(i.ToString() + "=" + PDF[i-Minimum].ToString("0.###") + ",");
			}
			sb.Append(")");
			return sb.ToString();

		}
		public void InitDistributionAsFlat() {
			double c = 1.0/Span;
			for(int i = 0; i < Span; i++) { PDF[i] = c; }
			PDFSum      = 1.0;
		}
		public override void InitDistributionAsRandom(Random r) {
			double sum = 0;
			for(int i = 0; i < Span; i++) {
				PDF[i] = r.NextDouble();
				sum += PDF[i];
			}
			PDFSum = sum;
		}


		public override int GetSample(Random r) {
			double sum  = r.NextDouble() * PDFSum;
			double csum = 0;
			for(int i = 0; i < Span; i++) {
				csum += PDF[i];
				if (sum <= csum) {
					return i+Minimum;
				}
			}
			return Maximum;
		}

		// The mean as an offset from Minimum, before it is truncated to an int
		double MeanOffset {
			get {
				double sum = 0;
				for(int i = 0; i < Span; i++) {
					sum += i*PDF[i];
				}
				return sum/PDFSum;
			}
		}

		public override int Mean {
			get { return Minimum + (int)MeanOffset; }
		}

		public override int StdDev {
			get {
				double mean = MeanOffset;
				double sum = 0;
				for(int i = 0; i < Span; i++) {
					sum += (i-mean)*(i-mean)*PDF[i];
				}
				return (int)Math.Sqrt(sum/PDFSum);
			}
		}

		public override double p(int x) {
			x -= Minimum;
			return PDF[x] / PDFSum;
		}

		public override void Dispose() {
			PDF = null;
		}
	}
	
	/// <summary>
	/// A mixture model of normal distributions that can be used to construct arbitrary probability distribution functions.
	/// NOTE: This implementation is not well tested since I have no current use for it.
	/// </summary>
	public class MixtureModelPD: ProbabilityDistribution<double> {

		public int MaximumMixtures;
		int TotalMixtures;
		
		public  double MinimumMean;
		public  double MaximumMean;
		public  double SpanMean;

		public  double MinimumSD;
		public  double MaximumSD;
		public  double SpanSD;

		double[] _Mean;
		double[] _StdDev;
		double[] MixRatios;

		public MixtureModelPD(int maxMixtures, double minMean, double maxMean, double minSDev, double maxSDev) {

			MaximumMixtures = maxMixtures;
			TotalMixtures   = 2;
			
			MinimumMean     = minMean;
			MaximumMean     = maxMean;
			SpanMean        = maxMean - minMean;
			
			MinimumSD       = minSDev;
			MaximumSD       = maxSDev;
			SpanSD          = maxSDev - minSDev;
			
			_Mean    = new double[maxMixtures];
			_StdDev  = new double[maxMixtures];
			MixRatios   = new double[maxMixtures];

			for(int i = 0; i < MaximumMixtures; i++) {
				_Mean[i]    = MinimumMean + (SpanMean/2);
				_StdDev[i]  = MinimumSD + (SpanSD/2);
			}
			MixRatios[0] = 0.5;
			MixRatios[1] = 0.5;
		}

		public override double GetSample(Random r) {
			
			double r0 = r.NextDouble();
			double rt = 0;
			
			int i;
			for(i=0; i < TotalMixtures-1; i++) {
				rt += MixRatios[i];
				if (r0 <= rt) break;
			}
			return SingleNormalPD.GetSample(r, _Mean[i], _StdDev[i]);

		}
		

		// y = Sigma( Wi * N[x, mean, stddev] ) where N[ ] is the normal distribution for the mixture
		// Norm(x)   = 1/(Z * sqrt(2*pi)) * e ^ -(x*x)/(2*z*z)
		//
		// z = sigma
		// Norm(x,m,s) = 1/(s*sqrt(2*pi)) * e ^ -((x-m)*(x-m))/(2*s*s)
		public override double Mean {
			get {
				double mean = 0;
				for(int i = 0; i < TotalMixtures; i++) {
					mean += MixRatios[i] * _Mean[i];
				}
				return mean;
			}
		}

		public override double StdDev {
			get { throw new NotSupportedException("No standard deviation for a mixture"); }
		}

		public override double p(double x) {
			double y = 0;
			for(int i = 0; i < TotalMixtures; i++) {
				double xd = (x - _Mean[i])/_StdDev[i];
				y += MixRatios[i] * SingleNormalPD.ONE_OVER_SQRT_2PI / _StdDev[i] * Math.Exp(-0.5*xd*xd);
			}
			return y;
		}
		private void NormalizeMixturesTo1() {
			double length = 0;
			int i;
			for(i = 0; i < TotalMixtures; i++) {
				length += MixRatios[i];
			}
			for(i = 0; i < TotalMixtures; i++) {
				MixRatios[i] /= length;
			}
		}
		public override void Dispose() {
		}
		public override void InitDistributionAsRandom(Random r) {
			
			TotalMixtures = r.Next(MaximumMixtures-1) + 2;
			for(int i = 0; i < TotalMixtures; i++) {
				
				_Mean[i] = r.NextDouble() * SpanMean + MinimumMean;
				_StdDev[i] = r.NextDouble() * SpanSD + MinimumSD;
				MixRatios[i] = r.NextDouble() + 0.25;
				
			}
			NormalizeMixturesTo1();

		}
		
		public void SetMeanAndSD( double[] means, double[] sds, double[] ratios) {
		
			TotalMixtures = means.Length;
			means.CopyTo(_Mean, 0);
			sds.CopyTo(_StdDev, 0);
			ratios.CopyTo(MixRatios, 0);
			
		}

		public override object Clone() {
			MixtureModelPD newPD = new MixtureModelPD(this.MaximumMixtures, MinimumMean, MaximumMean, MinimumSD, MaximumSD);

			newPD.TotalMixtures = TotalMixtures;
			newPD._Mean = (double[])_Mean.Clone();
			newPD._StdDev = (double[])_StdDev.Clone();
			newPD.MixRatios = (double[])MixRatios.Clone();

			return newPD;
		}
		
		public override string ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append("Mixture of " + TotalMixtures + " gauss: ");
			for(int i = 0; i < TotalMixtures; i++) {
				sb.Append("(u=" + _Mean[i] + ", sd=" + _StdDev[i] + ", p=" + MixRatios[i] + ") ");
			}
			return sb.ToString();
		}

	}

	/// <summary>
	/// A single normal probability distribution.
	/// </summary>
	public class SingleNormalPD: ProbabilityDistribution<double> {
		
		public const  double ONE_OVER_SQRT_2PI = 0.3989422804014327;

		double _Mean;
		double _StdDev;

		public static  int GetSampleIndexForRandom() { return PreCalcIndex; }
		public static  void SetSampleIndexForRandom(int value) {      PreCalcIndex = value; }



		private const int PRE_CALC_TABLE_LEN = 1024*1024*4;

		private static double[] PreCalculatedRandomDraws = null;
		private static bool UsePreCalculatedDraws = false;
		private static int PreCalcIndex = 0;

		
		public static void SetToUsePreCalculatedRandomDraws(Random r) {
			UsePreCalculatedDraws = false;
			if (r == null) return;
			PreCalculatedRandomDraws = new double[PRE_CALC_TABLE_LEN];
			for(int i = 0; i < PRE_CALC_TABLE_LEN; i++) {
				PreCalculatedRandomDraws[i] = GetN_0_1_Sample(r);
			}
			
			PreCalcIndex          = 0;
			UsePreCalculatedDraws = true;
		}
		public override double Mean   { get { return _Mean;   } }
		public override double StdDev { get { return _StdDev; } }

		public void SetMeanAndSD(double mean, double sd) {
			_Mean   = mean;
			_StdDev = sd;
		}
		public override double GetSample(Random r) {
			double n = GetN_0_1_Sample(r);
			return (n * _StdDev + _Mean);

		}

		public override double p(double x) {

			double xd = (x - _Mean)/_StdDev;
			return ONE_OVER_SQRT_2PI / _StdDev * Math.Exp(-0.5*xd*xd);

		}

		public static double GetN_0_1_Sample(Random r) {
			if (UsePreCalculatedDraws) {
				double r1 = PreCalculatedRandomDraws[PreCalcIndex++];
				if (PreCalcIndex >= PRE_CALC_TABLE_LEN-2) PreCalcIndex = 0;
				return r1;
			} else {
				double u1 = r.NextDouble();
				double u2 = r.NextDouble();
				return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2*Math.PI*u2);
			}
		}

		public static double GetSample(Random r, double mean, double stdDev) {
			return GetN_0_1_Sample(r) * stdDev + mean;
		}

		public override void InitDistributionAsRandom(Random r) {
			throw new NotSupportedException("No random init for Gauss");
		}

		public override string ToString() {
			return "Normal PD(" + _Mean.ToString("0.###") + "," + _StdDev.ToString("0.###") + ")";
		}

		#region Constructors and Destructors
		public override void Dispose() { }

		public SingleNormalPD(double mean, double stdDev) {
			_Mean   = mean;
			_StdDev = stdDev;
		}
		public override object Clone() {
			return new SingleNormalPD(_Mean, this.StdDev);
		}
		public void InitDistributionAsFlat() {
			throw new NotSupportedException("InitDistributionAsFlat not allowed on guassian");
		}
		#endregion Constructors and Destructors

	}
}
