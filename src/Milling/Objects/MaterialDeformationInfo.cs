/*
 * Records whether material deformation occurred and the integer corners of the affected rectangle,
 * with -1 in any coordinate marking it as unset; the constructor calls Reset to enter that state,
 * and BoundsSet checks whether all corners have since been assigned.
 */
namespace CNCSim.Milling.Objects
{
	/// <summary>Class containing data about occured material deformation.</summary>
	public class MaterialDeformationInfo 
	{
		#region Fields
		private bool		_wasDeformation;
		/// <summary>
		/// The four coordinates use -1 as the unset marker, so a recorded bound must be zero or
		/// greater.
		/// </summary>
		private int			_lowerLeftX;
		private int			_lowerLeftY;
		private int			_upperRightX;
		private int			_upperRightY;
		#endregion
		#region Constructor
		public MaterialDeformationInfo() {
			Reset();
		}
		#endregion
		#region Properties
		public bool WasDeformation
		{
			get	{ return _wasDeformation;	}
			set { _wasDeformation = value;	}
		}
		public int LowerLeftX
		{
			get { return _lowerLeftX;}
			set { _lowerLeftX = value;}
		}
		public int LowerLeftY
		{
			get { return _lowerLeftY;}
			set { _lowerLeftY = value;}
		}
		public int UpperRightX
		{
			get { return _upperRightX;}
			set { _upperRightX = value;}
		}
		public int UpperRightY
		{
			get { return _upperRightY;}
			set { _upperRightY = value;}
		}
		#endregion 
		public bool BoundsSet {
			// True only when all four corners are non-negative; for example, after Reset with only
			// LowerLeftX set to 5, the other three are still -1, so it returns false.
			get {
				//Check if bounds were really set!
				return (
					(_lowerLeftX >= 0) &&
					(_lowerLeftY >= 0) &&
					(_upperRightX >= 0) &&
					(_upperRightY >= 0)
					);
			}
		}
		#region Methods
		/// <summary>
		/// Reusing an instance after calling this clears the deformation flag and all bounds back
		/// to the unset state.
		/// </summary>
		public void Reset() {
			_wasDeformation	= false;
			_lowerLeftX		= -1;
			_lowerLeftY		= -1;
			_upperRightX	= -1;
			_upperRightY	= -1;
		}
		#endregion
	}
}
