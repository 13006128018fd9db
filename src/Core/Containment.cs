namespace FarFutureWeaponry.Core
{
	/// <summary>
	/// Upkeep of a charge confined inside electromagnetic shielding. EC is the
	/// only thing holding it together: run dry and the shielding starts eating
	/// the charge, which is slow enough to notice but never enough to forgive.
	/// </summary>
	public sealed class Containment
	{
		public double EcPerSecond = 1.0;
		public double GracePeriod = 2.0;
		/// <summary>Charge destroyed per second once the grace period is over.</summary>
		public double AnnihilationRate = 0.001;

		public ContainmentStatus Status { get; private set; }
		public double UnpoweredFor { get; private set; }

		/// <summary>EC to request this update; nothing while empty.</summary>
		public double EcRequest(double amount, double dt)
		{
			return amount <= 0 || dt <= 0 ? 0 : EcPerSecond * dt;
		}

		/// <summary>
		/// Advances containment state. Returns the amount of the charge destroyed
		/// this update.
		/// </summary>
		public double Step(double amount, double ecGot, double dt)
		{
			if (amount <= 0)
			{
				Status = ContainmentStatus.Empty;
				UnpoweredFor = 0;
				return 0;
			}
			double want = EcRequest(amount, dt);
			// Within 0.1% of the request counts as fully powered. dt ≤ 0 also counts as contained.
			if (want <= 0 || ecGot >= want * 0.999)
			{
				Status = ContainmentStatus.Contained;
				UnpoweredFor = 0;
				return 0;
			}
			// Partial power still slows the grace period.
			double short_ = 1.0 - System.Math.Max(0.0, ecGot) / want;
			// Getting a quarter of the request adds 0.75 dt, and a full outage uses up the 2 s
			// grace in 2 s. Negative ecGot counts as none.
			UnpoweredFor += dt * short_;
			if (UnpoweredFor < GracePeriod)
			{
				Status = ContainmentStatus.Failing;
				return 0;
			}
			Status = ContainmentStatus.Annihilating;
			// Loss never exceeds what is left. At 0.001 per second one unit lasts 1000 s. Any
			// fully powered update resets the clock.
			return System.Math.Min(amount, AnnihilationRate * dt);
		}

		public void Reset()
		{
			Status = ContainmentStatus.Empty;
			UnpoweredFor = 0;
		}
	}
}
