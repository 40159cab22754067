/// <summary>
/// Stores a long as its decimal digits interleaved with the two digits of a per-instance random
/// number from 10 to 98. Example: with "47", Set(-5) stores "-457", and Get strips the 4 and 7 to
/// return -5. Get returns 0 if an interleaved digit does not match. Arithmetic runs Get and then
/// Set.
/// </summary>
public class CryptLong
{
	private string str;
	private string _num;
	private static System.Random _ran = new System.Random();

	public CryptLong(long initNum=0L) {
		str = _ran.Next(10, 99).ToString();
		Set(initNum);
	}

	public CryptLong Set(long num) {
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

	public long Get() {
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
		return long.Parse(num);
	}

	public CryptLong Add(long num) {
		Set(Get() + num);
		return this;
	}

	public CryptLong Sub(long num) {
		Set(Get() - num);
		return this;
	}

	public CryptLong Mul(long num) {
		Set(Get() * num);
		return this;
	}

	public CryptLong Div(long num) {
		Set(Get() / num);
		return this;
	}
}
