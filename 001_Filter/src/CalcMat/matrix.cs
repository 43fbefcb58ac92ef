/*
 * Dense real matrices stored in a 2-D double array, with operators for products, scaling, sums and
 * differences and static routines for transpose, row swap, inverse, rank and pseudo-inverse. Loops
 * count rows and columns from 1 and subtract 1 when indexing Element. Inverse and Rank run
 * Gauss-Jordan elimination on a copy, using ChangeRow for pivot swaps, and PseudoInverse calls
 * Rank first to choose between Inverse alone and formulas built from Transpose, Inverse and the
 * product operator.
 */
using System;
namespace CalcMat {
public class Matrix
{
	private int row;
	private int column;
	public double[ , ] Element;
	/// <summary>
	/// Creates a Row-by-Column matrix with every element set to 0, so products can accumulate into
	/// a fresh instance.
	/// </summary>
	public Matrix(int Row , int Column) {
		int i , j ;
		row = Row;
		column = Column;
		Element = new Double[row , column];
		for( j = 1; j<=column; j++)
		{
			for( i=1; i<=row; i++)
			{
				Element[i-1 , j-1] = 0;
			}
		}
	}
	public int Row
	{
		get
		{
			return (row);
		}
		set
		{
			row = value;
		}
	}
	public int Column
	{
		get
		{
			return (column);
		}
		set
		{
			column = value;
		}
	}
	//行列の乗算
	public static Matrix operator*(Matrix m1 , Matrix m2)
	{
		int i , j , k;
		Matrix m;

		// The result is m1.row by m2.column and starts at zero; each entry gathers the sum over k
		// of m1[i,k]*m2[k,j]. When m1.column differs from m2.row, only a message is printed and
		// the zero matrix is returned, so callers get no exception.
		m = new Matrix(m1.row , m2.column);
		if(m1.column == m2.row)
		{
			for( j=1; j<=m2.column; j++)
			{
				for( i=1; i<=m1.row; i++)
				{
					for( k=1; k<=m1.column; k++)
					{
						m.Element[i-1 , j-1] = m.Element[i-1, j-1] + 
										m1.Element[i-1 , k-1]*m2.Element[k-1 , j-1];
					}
				}
			}
		}
		else
		{
			Console.WriteLine("行列のサイズが合わず乗算できません");
		}
		return m;
	}
	//行列の実数倍
	public static Matrix operator*(Matrix m , double k) {
		int i , j;
		Matrix mm;
		mm = new Matrix(m.row , m.column);
		for(j=1; j<=m.column; j++)
		{
			for(i=1; i<=m.row; i++)
			{
				mm.Element[i-1 , j-1] = m.Element[i-1 , j-1]*k;
			}
		}
		return mm;
	}
	public static Matrix operator*(double k , Matrix m) {
		int i,j;
		Matrix mm;
		mm = new Matrix(m.row , m.column);
		for(j=1; j<=m.column; j++)
		{
			for(i=1; i<=m.row; i++)
			{
				mm.Element[i-1 , j-1] = m.Element[i-1 , j-1]*k;
			}
		}
		return mm;
	}
	//行列とベクトルの積
	public static double[] operator*(Matrix m , double[] k)	{
		int i ,j;
		double[] c;
		c = new Double[m.row];
		for(j=1; j<=m.column; j++)
		{
			for(i=1; i<=m.row; i++)
			{
				c[i-1] = c[i-1] + k[j-1]*m.Element[i-1 , j-1];
			}
		}
		return c;
	}
	/// <summary>
	/// Treats k as a row vector of length m.row and returns k·A, one entry per column.
	/// </summary>
	public static double[] operator*(double[] k , Matrix m) {
		int i,j;
		double[] c;
		c = new Double[m.column];
		for(j=1; j<=m.column; j++)
		{
			c[j-1] = 0;
			for(i=1; i<=m.row; i++)
			{
				c[j-1] = c[j-1] + k[i-1]*m.Element[i-1 , j-1];
			}
		}
		return c;
	}
	//行列の足し算，引き算
	public static Matrix operator+(Matrix m1 , Matrix m2) {
		int i,j;
		Matrix mm;
		// On a size mismatch no sum is formed: the message is printed and a zero matrix shaped
		// like m1 is returned, as subtraction below also does.
		mm = new Matrix(m1.row , m1.column);
		if(m1.row == m2.row & m1.column == m2.column) {
			for(j=1; j<=m1.column; j++) {
				for(i=1; i<=m1.row; i++) {
					mm.Element[i-1 , j-1] = m1.Element[i-1 , j-1] + m2.Element[i-1 , j-1];
				}
			}
		}
		else {
			Console.WriteLine("行列のサイズが合わず加算できません");
		}
		return mm;
	}
	public static Matrix operator-(Matrix m1 , Matrix m2) {
		int i,j;
		Matrix mm;
		mm = new Matrix(m1.row , m1.column);
		if(m1.row == m2.row & m1.column == m2.column) {
			for(j=1; j<=m1.column; j++) {
				for(i=1; i<=m1.row; i++) {
					mm.Element[i-1 , j-1] = m1.Element[i-1 , j-1] - m2.Element[i-1 , j-1];
				}
			}
		}
		else {
			Console.WriteLine("行列のサイズが合わず減算できません");
		}
		return mm;
	}

	//行列の転置
	public static Matrix Transpose(Matrix m) {
		int i,j;
		Matrix mm;
		mm = new Matrix(m.column , m.row);
		for(j=1; j<=m.column; j++) {
			for(i=1; i<=m.row; i++) {
				mm.Element[j-1 , i-1] = m.Element[i-1 , j-1];
			}
		}
		return mm;
	}

	//行列の行の交換
	public static Matrix ChangeRow(Matrix m, int i1 , int i2) {
		int i, j;
		Matrix mm;
		double trans;
		mm = new Matrix(m.row , m.column);
		for(j=1; j<=mm.column; j++) {
			for(i=1; i<=mm.row; i++) {
				mm.Element[i-1 , j-1] = m.Element[i-1 , j-1];
			}
		}
		for(j=1; j<=mm.column; j++) {
			trans = mm.Element[i1-1 , j-1];
			mm.Element[i1-1 , j-1] = mm.Element[i2-1 , j-1];
			mm.Element[i2-1 , j-1] = trans;
		}
		return mm;
	}

	//行列の逆行列
	public static Matrix Inverse(Matrix m1) {
		int i, j, k;
		int nowrow=0;
		double tmp, tmp1, tmp2;
		Matrix m, n;
		m = new Matrix(m1.row , m1.column);
		n = new Matrix(m.row , m.column);
		for(j=1; j<=m.column; j++) {
			for(i=1; i<=m.row; i++) {
				m.Element[i-1 , j-1] = m1.Element[i-1 , j-1];
			}
		}
		//単位行列の生成
		for(j=1; j<=m.column; j++) {
			for(i=1; i<=m.row; i++) {
				if(i==j) {
					n.Element[i-1 , j-1] = 1;
				}
				else {
					n.Element[i-1 , j-1] = 0;
				}
			}
		}
		for(k=1; k<=m.row; k++) {		//掃出し計算
			tmp2 = 0;
			nowrow=k;
			// Picks the row from k down with the largest absolute value in column k; the strict
			// comparison keeps the first of equal values, and nowrow stays k when all are zero.
			for(i=k; i<=m.row;i++) {	//ピボットの選出
				if(Math.Abs(tmp2) < Math.Abs(m.Element[i-1 , k-1])) {
					nowrow=i;
					tmp2 = m.Element[i-1 , k-1];
				}
			}
			if(nowrow != k) {			//行の交換
				m = ChangeRow(m , k, nowrow);
				n = ChangeRow(n , k ,nowrow);
			}
			tmp=m.Element[k-1 , k-1];		//ピボットを含む行の計算
			if(tmp != 0) {
				for(j=1; j<=m.column; j++) {
					m.Element[k-1 , j-1] = m.Element[k-1 , j-1] / tmp;
					n.Element[k-1 , j-1] = n.Element[k-1 , j-1] / tmp;
				}
				// Clears column k in every other row, above and below, which leaves m as the
				// identity rather than triangular.
				for(i=1; i<=m.row; i++) {
					if(m.Element[i-1 , k-1] != 0 & 
						i != k) {
						tmp1 = m.Element[i-1 , k-1];
						for(j=1; j<=m.column; j++) {
							m.Element[i-1 , j-1] = m.Element[i-1 , j-1] - 
							m.Element[k-1 , j-1]*tmp1;
							n.Element[i-1 , j-1] = n.Element[i-1 , j-1] - 
							n.Element[k-1 , j-1]*tmp1;
						}
					}
				}
			}
		}
		return n;
	}

	//行列のランク（階数)　出力は int
	public static int Rank(Matrix m1) {
		int i, j, k, nowrow;
		int rank=0;
		double tmp, tmp1;
		double t1;
		double t2=0;
		nowrow=0;
		Matrix m;
		m = new Matrix(m1.row , m1.column);
		for(j=1; j<=m.column; j++) {
			for(i=1; i<=m.row; i++) {
				m.Element[i-1 , j-1] = m1.Element[i-1 , j-1];
			}
		}
		int minindex;
		minindex=System.Math.Min(m.row , m.column);
		for(k=1; k<=minindex; k++) {		//掃出し計算
			tmp1 = 0;
			nowrow=k;
			// Rows above k whose own column found no pivot are still free and are searched too,
			// so a dependent upper row is eliminated.
			for(i=1; i<=m.row;i++) {	//ピボットの選出
				if((i >= k || m.Element[i-1 , i-1] == 0) & Math.Abs(tmp1) < Math.Abs(m.Element[i-1 , k-1])) {
					nowrow=i;
					tmp1 = m.Element[i-1 , k-1];
				}
			}
			if(nowrow != k) {			//行の交換
				m = ChangeRow(m , k, nowrow);
			}
			tmp=m.Element[k-1 , k-1];		//ピボットを含む行の計算
			if(tmp != 0) {
				for(j=1; j<=m.column; j++) {
					m.Element[k-1 , j-1] = m.Element[k-1 , j-1] / tmp;
				}
				for(i=1; i<=m.row; i++) {
					if(m.Element[i-1 , k-1] != 0 & 
						i != k) {
						t1 = m.Element[i-1 , k-1];
						for(j=1; j<=m.column; j++) {
							m.Element[i-1 , j-1] = m.Element[i-1 , j-1] - 
							m.Element[k-1 , j-1]*t1;
						}
					}
				}
			}
		}
		for(i=1; i<=m.row; i++) {
			for(j=1; j<=m.column; j++) {
				t2 = t2 + Math.Abs(m.Element[i-1 , j-1]);
			}
			if(t2 != 0) {
				rank++;
			}
			t2 = 0;
		}
		return rank;
	}

	//行列の疑似逆行列
	//一般化逆行列
	public static Matrix PseudoInverse(Matrix m) {
		// Full-rank square uses Inverse, a tall matrix of full column rank uses (A^T A)^-1 A^T,
		// and any wide matrix uses A^T (A A^T)^-1 without a rank check. Every other case returns
		// the same m object, not a copy.
		Matrix mm;
		int rank=Rank(m);
		if(rank == m.row & rank == m.column) {
			mm = Inverse(m);
		}
		else if(m.row > m.column & rank == m.column)
		{
			mm = Inverse(Transpose(m)*m)*Transpose(m);
		}
		else if(m.row < m.column)
		{
			mm = Transpose(m)*Inverse(m * Transpose(m));
		}
		else
		{
			mm = m;
		}
		return mm;
	}
}
}
