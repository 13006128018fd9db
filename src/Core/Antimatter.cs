using System;

namespace FarFutureWeaponry.Core
{
	/// <summary>
	/// The antimatter resource. One unit annihilates to 3.6e7 kJ.
	/// </summary>
	public static class Antimatter
	{
		public const string ResourceName = "Antimatter";

		/// <summary>Energy released when 1.0 unit annihilates, in kilojoules.</summary>
		public const double KJPerUnit = 3.6e7;

		public const double KJPerKgTnt = 4184.0;

		/// <summary>TNT-kg yielded by annihilating one unit.</summary>
		public static double TntKgPerUnit => KJPerUnit / KJPerKgTnt;

		/// <summary>
		/// One unit is 3.6e7 / 4184 ≈ 8604 kg of TNT.
		/// </summary>
		public static double TntKg(double units)
		{
			return units * TntKgPerUnit;
		}

		public static double UnitsForTntKg(double kg)
		{
			return kg / TntKgPerUnit;
		}

		/// <summary>Heat rate in kW if the annihilated amount were released evenly over dt.</summary>
		public static double HeatKW(double units, double dt)
		{
			// kJ per second is kW: 0.001 units over 1 s gives 36,000 kW.
			return dt <= 0 ? 0 : units * KJPerUnit / dt;
		}

		public static int ShotsLeft(double amount, double perShot)
		{
			// The +0.005 counts a shot up to 0.5% short: 2.996 units at 1 per shot gives 3.
			return perShot <= 0 || amount <= 0
				? 0 : (int)Math.Floor(amount / perShot + 0.005);
		}
	}
}
