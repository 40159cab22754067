/// <summary>
/// Stores an int as its decimal digits interleaved with the two digits of a per-instance random
/// number from 10 to 98. Example: with "47", Set(123) stores "14273", and Get strips the 4 and 7 to
/// return 123. Get returns 0 if an interleaved digit does not match. Add, Sub, Mul and Div all run
/// Get and then Set.
/// </summary>
public class CryptInt
{
	private string str;
	private string _num;
	private static System.Random _ran = new System.Random();

	public CryptInt(int initNum=0) {
		str = _ran.Next (10,99).ToString();
		Set (initNum);
	}

	public CryptInt Set(int num) {
		char[] n = num.ToString().ToCharArray();
		_num = string.Empty;
		int j = 0;
		for (int i = 0; i < n.Length; ++i) {
			_num += n[i];
			if (j < str.Length) {
				_num += str[j];
				j++;
			}
		}
		return this;
	}

	public int Get() {
		char[] n = _num.ToCharArray();
		string num = string.Empty;
		int j = 0;
		for (int i = 0; i < n.Length; ++i) {
			num += n[i];
			if (j < str.Length && i + 1 < n.Length) {
				i++;
				if (str[j] != n[i]) {
					return 0;
				}
				j++;
			}
		}
		return int.Parse(num);
	}

	public CryptInt Add(int num) {
		Set(Get () + num);
		return this;
	}

	public CryptInt Sub(int num) {
		Set (Get () - num);
		return this;
	}

	public CryptInt Mul(int num) {
		Set (Get () * num);
		return this;
	}

	public CryptInt Div(int num) {
		Set (Get () / num);
		return this;
	}
}
