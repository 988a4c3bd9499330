/*
 * Sorts the cyclic rotations of a bzip2 block and stores the start index of each rotation in
 * sorted order. BZ2_blockSort chooses between two strategies. Blocks under 10000 bytes use
 * fallbackSort, a prefix-doubling sort built from fallbackQSort3 and a group-boundary bit table.
 * Larger blocks use mainSort, which buckets rotations by their first two bytes, sorts buckets with
 * mainQSort3, mainSimpleSort and mainGtU, and derives further buckets by scanning ones already
 * sorted. A shared work budget lets mainSort give up on highly repetitive data, in which case the
 * block is re-sorted with fallbackSort; origPtr is then set to the sorted position of rotation 0.
 */
namespace Xceed.Compression.CompressionEngine.Managed
{
	internal static class BlockSort
	{
		private static void fswap(ref uint zz1, ref uint zz2)
		{
			uint tmp = zz1;
			zz1 = zz2;
			zz2 = tmp;
		}

		/// <summary>
		/// Swaps the zzn entries starting at zzp1 with the zzn entries starting at zzp2; the
		/// callers size zzn so the two ranges do not overlap.
		/// </summary>
		private static void fvswap(int zzp1, int zzp2, int zzn, ref uint[] fmap)
		{
			int yyp1 = zzp1;
			int yyp2 = zzp2;
			int yyn = zzn;
			while (yyn > 0)
			{
				BlockSort.fswap(ref fmap[yyp1], ref fmap[yyp2]);
				yyp1++;
				yyp2++;
				yyn--;
			}
		}

		private static int fmin(int a, int b)
		{
			if (a >= b)
			{
				return b;
			}
			return a;
		}

		/// <summary>
		/// There is no bounds check here; fallbackQSort3 asserts the stack depth on each loop pass
		/// before popping.
		/// </summary>
		private static void fpush(int lz, int hz, ref int sp, ref int[] stackLo, ref int[] stackHi)
		{
			stackLo[sp] = lz;
			stackHi[sp] = hz;
			sp++;
		}

		private static void fpop(ref int lz, ref int hz, ref int sp, ref int[] stackLo, ref int[] stackHi)
		{
			sp--;
			lz = stackLo[sp];
			hz = stackHi[sp];
		}

		/// <summary>
		/// bhtab is a bit array in which bit zz is bit zz&amp;31 of word zz&gt;&gt;5. For example,
		/// zz=70 is bit 6 of word 2.
		/// </summary>
		private static void SET_BH(int zz, ref uint[] bhtab)
		{
			bhtab[zz >> 5] |= 1U << (zz & 31);
		}

		private static void CLEAR_BH(int zz, ref uint[] bhtab)
		{
			bhtab[zz >> 5] &= ~(1U << (zz & 31));
		}

		private static bool ISSET_BH(int zz, ref uint[] bhtab)
		{
			return (bhtab[zz >> 5] & (1U << (zz & 31))) != 0U;
		}

		/// <summary>
		/// Returns the whole word holding bit zz, so scans that have reached a word boundary
		/// (UNALIGNED_BH false) can skip 32 positions at once.
		/// </summary>
		private static uint WORD_BH(int zz, ref uint[] bhtab)
		{
			return bhtab[zz >> 5];
		}

		private static bool UNALIGNED_BH(int zz)
		{
			return (zz & 31) != 0;
		}

		private static void mswap(ref uint zz1, ref uint zz2)
		{
			uint tmp = zz1;
			zz1 = zz2;
			zz2 = tmp;
		}

		private static void mvswap(int zzp1, int zzp2, int zzn, ref uint[] ptr)
		{
			int yyp1 = zzp1;
			int yyp2 = zzp2;
			int yyn = zzn;
			while (yyn > 0)
			{
				BlockSort.mswap(ref ptr[yyp1], ref ptr[yyp2]);
				yyp1++;
				yyp2++;
				yyn--;
			}
		}

		/// <summary>
		/// Returns the median of three bytes: after the first swap a&lt;=b, then b is capped at c
		/// and raised back to a if that drops it below a. Trace (9,2,5): the swap gives a=2, b=9;
		/// b&gt;c so b=5; a&gt;b is false, so the result is 5.
		/// </summary>
		private static byte mmed3(byte a, byte b, byte c)
		{
			if (a > b)
			{
				byte tmp = a;
				a = b;
				b = tmp;
			}
			if (b > c)
			{
				b = c;
				if (a > b)
				{
					b = a;
				}
			}
			return b;
		}

		private static int mmin(int a, int b)
		{
			if (a >= b)
			{
				return b;
			}
			return a;
		}

		/// <summary>
		/// Each stacked range carries d, the byte offset from which its rotations are still being
		/// compared.
		/// </summary>
		private static void mpush(int lz, int hz, int dz, ref int[] stackLo, ref int[] stackHi, ref int[] stackD, ref int sp)
		{
			stackLo[sp] = lz;
			stackHi[sp] = hz;
			stackD[sp] = dz;
			sp++;
		}

		private static void mpop(ref int lz, ref int hz, ref int dz, ref int sp, int[] stackLo, int[] stackHi, int[] stackD)
		{
			sp--;
			lz = stackLo[sp];
			hz = stackHi[sp];
			dz = stackD[sp];
		}

		/// <summary>
		/// Gives hi-lo, which is one less than the element count; it is only used to compare sizes.
		/// </summary>
		private static int mnextsize(int az, ref int[] nextLo, ref int[] nextHi)
		{
			return nextHi[az] - nextLo[az];
		}

		private static void mnextswap(int az, int bz, ref int[] nextLo, ref int[] nextHi, ref int[] nextD)
		{
			int tmp = nextLo[az];
			nextLo[az] = nextLo[bz];
			nextLo[bz] = tmp;
			tmp = nextHi[az];
			nextHi[az] = nextHi[bz];
			nextHi[bz] = tmp;
			tmp = nextD[az];
			nextD[az] = nextD[bz];
			nextD[bz] = tmp;
		}

		/// <summary>
		/// After bucket placement, ftab[x] is the start of two-byte bucket x, so this difference
		/// counts the rotations whose first byte is b. It does not mask SETMASK, so it is only
		/// valid before those flags are set.
		/// </summary>
		private static uint BIGFREQ(int b, uint[] ftab)
		{
			return ftab[(b + 1 << 8) + 0] - ftab[(b << 8) + 0];
		}

		/// <summary>
		/// Insertion-sorts fmap[lo..hi] by eclass of each entry, first with gap 4 when there are
		/// more than four entries, then with gap 1.
		/// </summary>
		internal static void fallbackSimpleSort(ref uint[] fmap, ref uint[] eclass, int lo, int hi)
		{
			if (lo == hi)
			{
				return;
			}
			if (hi - lo > 3)
			{
				for (int i = hi - 4; i >= lo; i--)
				{
					int tmp = (int)fmap[i];
					uint ecTmp = eclass[tmp];
					int j;
					for (j = i + 4; j <= hi; j += 4)
					{
						if (ecTmp <= eclass[(int)fmap[j]])
						{
							break;
						}
						fmap[j - 4] = fmap[j];
					}
					fmap[j - 4] = (uint)tmp;
				}
			}
			// The final gap-1 pass always runs and leaves the range fully ordered; the gap-4 pass
			// only shortens its moves.
			for (int i = hi - 1; i >= lo; i--)
			{
				int tmp = (int)fmap[i];
				uint ecTmp = eclass[tmp];
				int j;
				for (j = i + 1; j <= hi; j++)
				{
					if (ecTmp <= eclass[(int)fmap[j]])
					{
						break;
					}
					fmap[j - 1] = fmap[j];
				}
				fmap[j - 1] = (uint)tmp;
			}
		}

		/// <summary>
		/// Three-way quicksort of fmap[loSt..hiSt] by eclass value, using an explicit stack of
		/// ranges instead of recursion.
		/// </summary>
		internal static void fallbackQSort3(ref uint[] fmap, ref uint[] eclass, int loSt, int hiSt)
		{
			int lo = 0;
			int hi = 0;
			int[] stackLo = new int[FALLBACK_QSORT_STACK_SIZE];
			int[] stackHi = new int[FALLBACK_QSORT_STACK_SIZE];
			uint r = 0U;
			int sp = 0;
			BlockSort.fpush(loSt, hiSt, ref sp, ref stackLo, ref stackHi);
			while (sp > 0)
			{
				BZLibCommon.AssertH(sp < FALLBACK_QSORT_STACK_SIZE, 1004);
				BlockSort.fpop(ref lo, ref hi, ref sp, ref stackLo, ref stackHi);
				// Ranges of fewer than 11 entries go to the insertion sort.
				if (hi - lo < FALLBACK_QSORT_SMALL_THRESH)
				{
					BlockSort.fallbackSimpleSort(ref fmap, ref eclass, lo, hi);
				}
				else
				{
					// A linear congruential sequence in 0..32767 picks the pivot from the low,
					// middle or high entry, which avoids a fixed worst case.
					r = (r * 7621U + 1U) % 32768U;
					uint r3 = r % 3U;
					uint med;
					if (r3 == 0U)
					{
						med = eclass[(int)fmap[lo]];
					}
					else if (r3 == 1U)
					{
						med = eclass[(int)fmap[lo + hi >> 1]];
					}
					else
					{
						med = eclass[(int)fmap[hi]];
					}
					int ltLo = lo;
					int unLo = lo;
					int gtHi = hi;
					int unHi = hi;
					int n;
					// Partitions the range as: equal-to-pivot entries parked at the left end,
					// smaller entries, unscanned entries, larger entries, and equal entries parked
					// at the right end.
					while (true)
					{
						if (unLo <= unHi)
						{
							// The unsigned difference cast to int gives the sign of the
							// comparison, since the class values are positions below nblock.
							n = (int)(eclass[(int)fmap[unLo]] - med);
							if (n == 0)
							{
								BlockSort.fswap(ref fmap[unLo], ref fmap[ltLo]);
								ltLo++;
								unLo++;
								continue;
							}
							if (n <= 0)
							{
								unLo++;
								continue;
							}
						}
						while (unLo <= unHi)
						{
							n = (int)(eclass[(int)fmap[unHi]] - med);
							if (n == 0)
							{
								BlockSort.fswap(ref fmap[unHi], ref fmap[gtHi]);
								gtHi--;
								unHi--;
								continue;
							}
							if (n < 0)
							{
								break;
							}
							unHi--;
						}
						if (unLo > unHi)
						{
							break;
						}
						BlockSort.fswap(ref fmap[unLo], ref fmap[unHi]);
						unLo++;
						unHi--;
					}
					BZLibCommon.AssertD(unHi == unLo - 1, "fallbackQSort3(2)");
					// When nothing is smaller or larger than the pivot, the whole range shares one
					// key and needs no further work. Otherwise the parked equal blocks are swapped
					// into the middle.
					if (gtHi >= ltLo)
					{
						n = BlockSort.fmin(ltLo - lo, unLo - ltLo);
						BlockSort.fvswap(lo, unLo - n, n, ref fmap);
						int m = BlockSort.fmin(hi - gtHi, gtHi - unHi);
						BlockSort.fvswap(unLo, hi - m + 1, m, ref fmap);
						// n is the last index of the smaller-than-pivot part and m the first index
						// of the larger part; the equal middle needs no further sorting.
						n = lo + unLo - ltLo - 1;
						m = hi - (gtHi - unHi) + 1;
						// The larger part is pushed first, so the smaller one is popped next and
						// the stack stays shallow.
						if (n - lo > hi - m)
						{
							BlockSort.fpush(lo, n, ref sp, ref stackLo, ref stackHi);
							BlockSort.fpush(m, hi, ref sp, ref stackLo, ref stackHi);
						}
						else
						{
							BlockSort.fpush(m, hi, ref sp, ref stackLo, ref stackHi);
							BlockSort.fpush(lo, n, ref sp, ref stackLo, ref stackHi);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sorts by prefix doubling. fmap is first bucketed by first byte. Each round H then ranks
		/// every position by the group of the suffix H bytes further on and re-sorts each
		/// unresolved group. A bhtab bit marks the first index of each group. Both fmap and eclass
		/// are overwritten, and the block bytes are rebuilt at the end.
		/// </summary>
		internal static void fallbackSort(ref uint[] fmap, ref uint[] eclass, ref uint[] bhtab, int nblock, int verb)
		{
			int[] ftab = new int[257];
			int[] ftabCopy = new int[256];
			DataStreamUInt32 eclass8 = new DataStreamUInt32(ref eclass);
			if (verb >= 4)
			{
				BZLibCommon.VPrintf("        bucket sorting ...\n", new object[0]);
			}
			for (int i = 0; i < 257; i++)
			{
				ftab[i] = 0;
			}
			for (int i = 0; i < nblock; i++)
			{
				// eclass8 reads eclass as a byte sequence, giving each position's symbol.
				ftab[eclass8.ReadByte(i)]++;
			}
			for (int i = 0; i < 256; i++)
			{
				ftabCopy[i] = ftab[i];
			}
			// After the prefix sums, ftab[s] is the end of bucket s. Placing entries downward
			// leaves ftab[s] at the bucket's start.
			for (int i = 1; i < 257; i++)
			{
				ftab[i] += ftab[i - 1];
			}
			for (int i = 0; i < nblock; i++)
			{
				int sym = eclass8.ReadByte(i);
				int pos = ftab[sym] - 1;
				ftab[sym] = pos;
				fmap[pos] = (uint)i;
			}
			// Clears one word per 32 positions plus two spare words, which hold the sentinel bits
			// set below.
			int nBhtab = 2 + nblock / 32;
			for (int i = 0; i < nBhtab; i++)
			{
				bhtab[i] = 0U;
			}
			for (int i = 0; i < 256; i++)
			{
				BlockSort.SET_BH(ftab[i], ref bhtab);
			}
			// Alternating set and clear bits past nblock make every scan below stop with l or r at
			// or beyond nblock.
			for (int i = 0; i < 32; i++)
			{
				BlockSort.SET_BH(nblock + 2 * i, ref bhtab);
				BlockSort.CLEAR_BH(nblock + 2 * i + 1, ref bhtab);
			}
			int H = 1;
			int nNotDone;
			do
			{
				if (verb >= 4)
				{
					BZLibCommon.VPrintf("        depth {0} has ", new object[]
					{
						H
					});
				}
				// cc tracks the start index of the group containing i. Storing it at fmap[i]-H
				// (wrapped) means eclass[x] is the group of the rotation H positions after x.
				int cc = 0;
				for (int i = 0; i < nblock; i++)
				{
					if (BlockSort.ISSET_BH(i, ref bhtab))
					{
						cc = i;
					}
					int k = (int)fmap[i] - H;
					if (k < 0)
					{
						k += nblock;
					}
					eclass[k] = (uint)cc;
				}
				nNotDone = 0;
				int r = -1;
				while (true)
				{
					// Skips the run of set bits, each of which is a finished single-entry group. l
					// becomes the start of the next group with more than one entry.
					int k = r + 1;
					while (BlockSort.ISSET_BH(k, ref bhtab) && BlockSort.UNALIGNED_BH(k))
					{
						k++;
					}
					if (BlockSort.ISSET_BH(k, ref bhtab))
					{
						while (BlockSort.WORD_BH(k, ref bhtab) == uint.MaxValue)
						{
							k += 32;
						}
						while (BlockSort.ISSET_BH(k, ref bhtab))
						{
							k++;
						}
					}
					int l = k - 1;
					if (l >= nblock)
					{
						break;
					}
					// Skips clear bits to find the group's end r, the index before the next set
					// bit.
					while (!BlockSort.ISSET_BH(k, ref bhtab) && BlockSort.UNALIGNED_BH(k))
					{
						k++;
					}
					if (!BlockSort.ISSET_BH(k, ref bhtab))
					{
						while (BlockSort.WORD_BH(k, ref bhtab) == 0U)
						{
							k += 32;
						}
						while (!BlockSort.ISSET_BH(k, ref bhtab))
						{
							k++;
						}
					}
					r = k - 1;
					if (r >= nblock)
					{
						break;
					}
					// Sorting the group by eclass orders its members by 2H bytes; a new set bit
					// then marks each change of class.
					if (r > l)
					{
						nNotDone += r - l + 1;
						BlockSort.fallbackQSort3(ref fmap, ref eclass, l, r);
						int cc1 = -1;
						for (int i = l; i <= r; i++)
						{
							int cc2 = (int)eclass[(int)fmap[i]];
							if (cc1 != cc2)
							{
								BlockSort.SET_BH(i, ref bhtab);
								cc1 = cc2;
							}
						}
					}
				}
				if (verb >= 4)
				{
					BZLibCommon.VPrintf("{0} unresolved strings\n", new object[]
					{
						nNotDone
					});
				}
				// The loop stops once every group is a single entry or H exceeds the block length.
				H *= 2;
			}
			while (H <= nblock && nNotDone != 0);
			if (verb >= 4)
			{
				BZLibCommon.VPrintf("        reconstructing block ...\n", new object[0]);
			}
			// fmap is sorted by first byte, so walking ftabCopy counts upward gives the first byte
			// at each sorted position and restores the block bytes that eclass held.
			int bucket = 0;
			for (int i = 0; i < nblock; i++)
			{
				while (ftabCopy[bucket] == 0)
				{
					bucket++;
				}
				ftabCopy[bucket]--;
				eclass8.WriteByte((int)fmap[i], (byte)bucket);
			}
			BZLibCommon.AssertH(bucket < 256, 1005);
		}

		/// <summary>
		/// Returns true if the rotation at i1 sorts after the one at i2. The first 12 bytes are
		/// compared directly, relying on the overshoot copy when they run past nblock. After that,
		/// each step also compares 16-bit quadrant values, which rank already-sorted suffixes.
		/// </summary>
		internal static bool mainGtU(int i1, int i2, ref DataStream block, ref int quadrantPos, int nblock, ref int budget)
		{
			BZLibCommon.AssertD(i1 != i2, "mainGtU");
			byte c1 = block.ReadByte(i1);
			byte c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			c1 = block.ReadByte(i1);
			c2 = block.ReadByte(i2);
			if (c1 != c2)
			{
				return c1 > c2;
			}
			i1++;
			i2++;
			// Each pass checks 8 positions and decrements k by 8 and budget by 1, so fully equal
			// rotations stop after about nblock/8 passes and return false.
			int k = nblock + 8;
			do
			{
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				ushort s1 = block.ReadUInt16(i1 + quadrantPos);
				ushort s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				i1++;
				i2++;
				c1 = block.ReadByte(i1);
				c2 = block.ReadByte(i2);
				if (c1 != c2)
				{
					return c1 > c2;
				}
				s1 = block.ReadUInt16(i1 + quadrantPos);
				s2 = block.ReadUInt16(i2 + quadrantPos);
				if (s1 != s2)
				{
					return s1 > s2;
				}
				// Indices wrap to stay within the block plus overshoot region on later passes.
				i1++;
				i2++;
				if (i1 >= nblock)
				{
					i1 -= nblock;
				}
				if (i2 >= nblock)
				{
					i2 -= nblock;
				}
				k -= 8;
				budget--;
			}
			while (k >= 0);
			return false;
		}

		/// <summary>
		/// Shell sort of ptr[lo..hi] by rotation from depth d, using the largest increments below
		/// the range size. Insertions are unrolled three per round, and the budget is checked after
		/// each round.
		/// </summary>
		internal static void mainSimpleSort(ref uint[] ptr, ref DataStream block, ref int quadrantPos, int nblock, int lo, int hi, int d, ref int budget)
		{
			int bigN = hi - lo + 1;
			if (bigN < 2)
			{
				return;
			}
			int hp = 0;
			while (BlockSort.incs[hp] < bigN)
			{
				hp++;
			}
			for (hp--; hp >= 0; hp--)
			{
				int h = BlockSort.incs[hp];
				int i = lo + h;
				while (true)
				{
					if (i > hi)
					{
						break;
					}
					uint v = ptr[i];
					int j = i;
					while (BlockSort.mainGtU((int)ptr[j - h] + d, (int)v + d, ref block, ref quadrantPos, nblock, ref budget))
					{
						ptr[j] = ptr[j - h];
						j -= h;
						// Stops when the next step would compare below lo.
						if (j <= lo + h - 1)
						{
							break;
						}
					}
					ptr[j] = v;
					i++;
					if (i > hi)
					{
						break;
					}
					v = ptr[i];
					j = i;
					while (BlockSort.mainGtU((int)ptr[j - h] + d, (int)v + d, ref block, ref quadrantPos, nblock, ref budget))
					{
						ptr[j] = ptr[j - h];
						j -= h;
						if (j <= lo + h - 1)
						{
							break;
						}
					}
					ptr[j] = v;
					i++;
					if (i > hi)
					{
						break;
					}
					v = ptr[i];
					j = i;
					while (BlockSort.mainGtU((int)ptr[j - h] + d, (int)v + d, ref block, ref quadrantPos, nblock, ref budget))
					{
						ptr[j] = ptr[j - h];
						j -= h;
						if (j <= lo + h - 1)
						{
							break;
						}
					}
					ptr[j] = v;
					i++;
					if (budget < 0)
					{
						return;
					}
				}
			}
		}

		/// <summary>
		/// Multikey three-way quicksort: it partitions on the byte at offset d and only advances d
		/// for entries equal on that byte.
		/// </summary>
		internal static void mainQSort3(ref uint[] ptr, ref DataStream block, ref int quadrantPos, int nblock, int loSt, int hiSt, int dSt, ref int budget)
		{
			int lo = 0;
			int hi = 0;
			int d = 0;
			int[] stackLo = new int[MAIN_QSORT_STACK_SIZE];
			int[] stackHi = new int[MAIN_QSORT_STACK_SIZE];
			int[] stackD = new int[MAIN_QSORT_STACK_SIZE];
			int[] nextLo = new int[3];
			int[] nextHi = new int[3];
			int[] nextD = new int[3];
			int sp = 0;
			BlockSort.mpush(loSt, hiSt, dSt, ref stackLo, ref stackHi, ref stackD, ref sp);
			while (sp > 0)
			{
				BZLibCommon.AssertH(sp < MAIN_QSORT_STACK_SIZE, 1001);
				BlockSort.mpop(ref lo, ref hi, ref d, ref sp, stackLo, stackHi, stackD);
				// Small ranges or ranges deeper than 14 bytes switch to the shell sort, where
				// mainGtU can compare far past d.
				if (hi - lo < MAIN_QSORT_SMALL_THRESH || d > MAIN_QSORT_DEPTH_THRESH)
				{
					BlockSort.mainSimpleSort(ref ptr, ref block, ref quadrantPos, nblock, lo, hi, d, ref budget);
					if (budget < 0)
					{
						return;
					}
				}
				else
				{
					byte c1 = block.ReadByte((int)ptr[lo] + d);
					byte c2 = block.ReadByte((int)ptr[hi] + d);
					byte c3 = block.ReadByte((int)ptr[lo + hi >> 1] + d);
					byte med = BlockSort.mmed3(c1, c2, c3);
					int ltLo = lo;
					int unLo = lo;
					int gtHi = hi;
					int unHi = hi;
					int n;
					while (true)
					{
						if (unLo <= unHi)
						{
							n = block.ReadByte((int)ptr[unLo] + d) - med;
							if (n == 0)
							{
								BlockSort.mswap(ref ptr[unLo], ref ptr[ltLo]);
								ltLo++;
								unLo++;
								continue;
							}
							if (n <= 0)
							{
								unLo++;
								continue;
							}
						}
						while (unLo <= unHi)
						{
							n = block.ReadByte((int)ptr[unHi] + d) - med;
							if (n == 0)
							{
								BlockSort.mswap(ref ptr[unHi], ref ptr[gtHi]);
								gtHi--;
								unHi--;
								continue;
							}
							if (n < 0)
							{
								break;
							}
							unHi--;
						}
						if (unLo > unHi)
						{
							break;
						}
						BlockSort.mswap(ref ptr[unLo], ref ptr[unHi]);
						unLo++;
						unHi--;
					}
					BZLibCommon.AssertD(unHi == unLo - 1, "mainQSort3(2)");
					// When every entry has the pivot byte, the same range is re-pushed at depth
					// d+1.
					if (gtHi < ltLo)
					{
						BlockSort.mpush(lo, hi, d + 1, ref stackLo, ref stackHi, ref stackD, ref sp);
					}
					else
					{
						n = BlockSort.mmin(ltLo - lo, unLo - ltLo);
						BlockSort.mvswap(lo, unLo - n, n, ref ptr);
						int m = BlockSort.mmin(hi - gtHi, gtHi - unHi);
						BlockSort.mvswap(unLo, hi - m + 1, m, ref ptr);
						n = lo + unLo - ltLo - 1;
						m = hi - (gtHi - unHi) + 1;
						nextLo[0] = lo;
						nextHi[0] = n;
						nextD[0] = d;
						nextLo[1] = m;
						nextHi[1] = hi;
						nextD[1] = d;
						nextLo[2] = n + 1;
						nextHi[2] = m - 1;
						nextD[2] = d + 1;
						// These three compare-and-swaps order the parts by size, largest first.
						// The largest is pushed first and the smallest last, so the smallest is
						// popped next.
						if (BlockSort.mnextsize(0, ref nextLo, ref nextHi) < BlockSort.mnextsize(1, ref nextLo, ref nextHi))
						{
							BlockSort.mnextswap(0, 1, ref nextLo, ref nextHi, ref nextD);
						}
						if (BlockSort.mnextsize(1, ref nextLo, ref nextHi) < BlockSort.mnextsize(2, ref nextLo, ref nextHi))
						{
							BlockSort.mnextswap(1, 2, ref nextLo, ref nextHi, ref nextD);
						}
						if (BlockSort.mnextsize(0, ref nextLo, ref nextHi) < BlockSort.mnextsize(1, ref nextLo, ref nextHi))
						{
							BlockSort.mnextswap(0, 1, ref nextLo, ref nextHi, ref nextD);
						}
						BZLibCommon.AssertD(BlockSort.mnextsize(0, ref nextLo, ref nextHi) >= BlockSort.mnextsize(1, ref nextLo, ref nextHi), "mainQSort3(8)");
						BZLibCommon.AssertD(BlockSort.mnextsize(1, ref nextLo, ref nextHi) >= BlockSort.mnextsize(2, ref nextLo, ref nextHi), "mainQSort3(9)");
						BlockSort.mpush(nextLo[0], nextHi[0], nextD[0], ref stackLo, ref stackHi, ref stackD, ref sp);
						BlockSort.mpush(nextLo[1], nextHi[1], nextD[1], ref stackLo, ref stackHi, ref stackD, ref sp);
						BlockSort.mpush(nextLo[2], nextHi[2], nextD[2], ref stackLo, ref stackHi, ref stackD, ref sp);
					}
				}
			}
		}

		/// <summary>
		/// Sorts rotations using 65536 two-byte buckets in ftab. First-byte groups ("big buckets")
		/// are processed smallest first. For each one, the unsorted small buckets (ss,j) are
		/// quicksorted, then buckets (j,ss) are filled by scanning predecessors of the sorted
		/// entries, and quadrant ranks are recorded for later comparisons.
		/// </summary>
		internal static void mainSort(ref uint[] ptr, ref DataStream block, ref int quadrantPos, ref uint[] ftab, int nblock, int verb, ref int budget)
		{
			int[] runningOrder = new int[256];
			bool[] bigDone = new bool[256];
			int[] copyStart = new int[256];
			int[] copyEnd = new int[256];
			int i;
			if (verb >= 4)
			{
				BZLibCommon.VPrintf("        main sort initialise ...\n", new object[0]);
			}
			for (i = 0; i <= 65536; i++)
			{
				ftab[i] = 0U;
			}
			// Scanning backward, j holds block[i]<<8 | block[i+1], with index nblock wrapping to
			// 0. The quadrant entries are zeroed in the same pass.
			int j = block.ReadByte(0) << 8;
			for (i = nblock - 1; i >= 3; i -= 4)
			{
				block.WriteUInt16(i + quadrantPos, 0);
				j = (j >> 8 | block.ReadByte(i) << 8);
				ftab[j]++;
				block.WriteUInt16(i - 1 + quadrantPos, 0);
				j = (j >> 8 | block.ReadByte(i - 1) << 8);
				ftab[j]++;
				block.WriteUInt16(i - 2 + quadrantPos, 0);
				j = (j >> 8 | block.ReadByte(i - 2) << 8);
				ftab[j]++;
				block.WriteUInt16(i - 3 + quadrantPos, 0);
				j = (j >> 8 | block.ReadByte(i - 3) << 8);
				ftab[j]++;
			}
			while (i >= 0)
			{
				block.WriteUInt16(i + quadrantPos, 0);
				j = (j >> 8 | block.ReadByte(i) << 8);
				ftab[j]++;
				i--;
			}
			// Copies the first 34 bytes after the end so comparisons can read past nblock without
			// wrapping.
			for (i = 0; i < BZ_N_OVERSHOOT; i++)
			{
				block.WriteByte(nblock + i, block.ReadByte(i));
				block.WriteUInt16(nblock + i + quadrantPos, 0);
			}
			if (verb >= 4)
			{
				BZLibCommon.VPrintf("        bucket sorting ...\n", new object[0]);
			}
			for (i = 1; i <= 65536; i++)
			{
				ftab[i] += ftab[i - 1];
			}
			// Places each position at the top of its two-byte bucket and moves downward, leaving
			// ftab[x] as bucket x's start and ptr ordered by the first two bytes.
			ushort s = (ushort)(block.ReadByte(0) << 8);
			for (i = nblock - 1; i >= 3; i -= 4)
			{
				s = (ushort)(s >> 8 | block.ReadByte(i) << 8);
				j = (int)(ftab[s] - 1U);
				ftab[s] = (uint)j;
				ptr[j] = (uint)i;
				s = (ushort)(s >> 8 | block.ReadByte(i - 1) << 8);
				j = (int)(ftab[s] - 1U);
				ftab[s] = (uint)j;
				ptr[j] = (uint)(i - 1);
				s = (ushort)(s >> 8 | block.ReadByte(i - 2) << 8);
				j = (int)(ftab[s] - 1U);
				ftab[s] = (uint)j;
				ptr[j] = (uint)(i - 2);
				s = (ushort)(s >> 8 | block.ReadByte(i - 3) << 8);
				j = (int)(ftab[s] - 1U);
				ftab[s] = (uint)j;
				ptr[j] = (uint)(i - 3);
			}
			while (i >= 0)
			{
				s = (ushort)(s >> 8 | block.ReadByte(i) << 8);
				j = (int)(ftab[s] - 1U);
				ftab[s] = (uint)j;
				ptr[j] = (uint)i;
				i--;
			}
			for (i = 0; i <= 255; i++)
			{
				bigDone[i] = false;
				runningOrder[i] = i;
			}
			// Builds Knuth's 3h+1 gaps: h rises to 364, and the loop below sorts runningOrder by
			// big-bucket size with gaps 121, 40, 13, 4 and 1.
			int h = 1;
			do
			{
				h = 3 * h + 1;
			}
			while (h <= 256);
			do
			{
				h /= 3;
				for (i = h; i <= 255; i++)
				{
					int vv = runningOrder[i];
					j = i;
					while (BlockSort.BIGFREQ(runningOrder[j - h], ftab) > BlockSort.BIGFREQ(vv, ftab))
					{
						runningOrder[j] = runningOrder[j - h];
						j -= h;
						if (j <= h - 1)
						{
							break;
						}
					}
					runningOrder[j] = vv;
				}
			}
			while (h != 1);
			int numQSorted = 0;
			for (i = 0; i <= 255; i++)
			{
				int ss = runningOrder[i];
				j = 0;
				while (j <= 255)
				{
					if (j != ss)
					{
						int sb = (ss << 8) + j;
						// A small bucket flagged with SETMASK is already sorted, either here or by
						// an earlier copy scan. The range bounds mask the flag off.
						if ((ftab[sb] & SETMASK) == 0U)
						{
							int lo = (int)(ftab[sb] & CLEARMASK);
							int hi = (int)((ftab[sb + 1] & CLEARMASK) - 1);
							if (hi > lo)
							{
								if (verb >= 4)
								{
									BZLibCommon.VPrintf("        qsort [0x{0:x}, 0x{1:x}   done {2}   this {3}\n", new object[]
									{
										ss,
										j,
										numQSorted,
										hi - lo + 1
									});
								}
								// Depth starts at 2 because all entries in a small bucket share
								// their first two bytes.
								BlockSort.mainQSort3(ref ptr, ref block, ref quadrantPos, nblock, lo, hi, 2, ref budget);
								numQSorted += hi - lo + 1;
								if (budget < 0)
								{
									return;
								}
							}
						}
						ftab[sb] |= SETMASK;
					}
					j++;
				}
				BZLibCommon.AssertH(!bigDone[ss], 1006);
				// copyStart and copyEnd are the bounds of each bucket (j,ss), filled from both
				// ends by the scans below.
				j = 0;
				while (j <= 255)
				{
					copyStart[j] = (int)(ftab[(j << 8) + ss] & CLEARMASK);
					copyEnd[j] = (int)((ftab[(j << 8) + ss + 1] & CLEARMASK) - 1);
					j++;
				}
				// The predecessor k of each sorted rotation beginning with ss starts with byte
				// block[k], followed by ss. Appending k to that bucket in scan order keeps it
				// sorted. This covers bucket (ss,ss) too, which the scan itself fills.
				j = (int)(ftab[ss << 8] & CLEARMASK);
				while (j < copyStart[ss])
				{
					int k;
					if (ptr[j] > 0U)
					{
						k = (int)ptr[j] - 1;
					}
					else
					{
						k = nblock - 1;
					}
					byte c1 = block.ReadByte(k);
					if (!bigDone[c1])
					{
						ptr[copyStart[c1]++] = (uint)k;
					}
					j++;
				}
				// The backward scan fills buckets from their tops down, covering the entries after
				// bucket (ss,ss).
				if ((ftab[ss + 1 << 8] & CLEARMASK) > 0L)
				{
					j = (int)(ftab[ss + 1 << 8] & CLEARMASK) - 1;
					while (j > copyEnd[ss])
					{
						int k;
						if (ptr[j] > 0U)
						{
							k = (int)ptr[j] - 1;
						}
						else
						{
							k = nblock - 1;
						}
						byte c1 = block.ReadByte(k);
						if (!bigDone[c1])
						{
							ptr[copyEnd[c1]--] = (uint)k;
						}
						j--;
					}
				}
				BZLibCommon.AssertH(copyStart[ss] - 1 == copyEnd[ss] || (copyStart[ss] == 0 && copyEnd[ss] == nblock - 1), 1007);
				j = 0;
				while (j <= 255)
				{
					ftab[(j << 8) + ss] |= SETMASK;
					j++;
				}
				bigDone[ss] = true;
				// Quadrant ranks are skipped for the last big bucket, because no later comparison
				// can use them.
				if (i < 255)
				{
					int bbStart = (int)(ftab[ss << 8] & CLEARMASK);
					int bbSize = (int)(ftab[ss + 1 << 8] & CLEARMASK) - bbStart;
					int shifts = 0;
					// Shifts the rank so that it fits in 16 bits. For example, with bbSize=200000,
					// one shift gives 100000 (too large) and two give 50000, so shifts=2.
					while (bbSize >> shifts > 65534)
					{
						shifts++;
					}
					if (bbSize > 0)
					{
						j = bbSize - 1;
						while (j >= 0)
						{
							int a2update = (int)ptr[bbStart + j];
							ushort qVal = (ushort)(j >> shifts);
							block.WriteUInt16(a2update + quadrantPos, qVal);
							// Mirrors the rank into the overshoot copy, so comparisons past nblock
							// see the same value.
							if (a2update < BZ_N_OVERSHOOT)
							{
								block.WriteUInt16(a2update + nblock + quadrantPos, qVal);
							}
							j--;
						}
					}
					BZLibCommon.AssertH(bbSize - 1 >> shifts <= 65535, 1002);
				}
			}
			if (verb >= 4)
			{
				BZLibCommon.VPrintf("        {0} pointers, {1} sorted, {2} scanned\n", new object[]
				{
					nblock,
					numQSorted,
					nblock - numQSorted
				});
			}
		}

		/// <summary>
		/// Sorts s.block into s.arr1 (as ptr), choosing fallbackSort for blocks under 10000 bytes.
		/// It then records in s.origPtr the sorted position holding rotation 0.
		/// </summary>
		internal static void BZ2_blockSort(ref BZLib.EState s)
		{
			uint[] ptr = s.arr1;
			DataStream block = s.block;
			uint[] ftab = s.ftab;
			int nblock = s.nblock;
			int verb = s.verbosity;
			int wfact = s.workFactor;
			if (nblock < 10000)
			{
				BlockSort.fallbackSort(ref s.arr1, ref s.arr2, ref ftab, nblock, verb);
			}
			else
			{
				// Rounds nblock+34 up to even and halves it. For example, nblock=10001 gives
				// 10035, then 10036, so quadrantPos is 5018.
				int i = nblock + BZ_N_OVERSHOOT;
				if ((i & 1) != 0)
				{
					i++;
				}
				int quadrantPos = i >> 1;
				if (wfact < 1)
				{
					wfact = 1;
				}
				if (wfact > 100)
				{
					wfact = 100;
				}
				// The budget counts mainGtU passes. With workFactor 30 it is 9*nblock, and any
				// workFactor from 1 to 3 gives 0, so the first long comparison exhausts it.
				int budgetInit = nblock * ((wfact - 1) / 3);
				int budget = budgetInit;
				BlockSort.mainSort(ref ptr, ref block, ref quadrantPos, ref ftab, nblock, verb, ref budget);
				if (verb >= 3)
				{
					BZLibCommon.VPrintf("      {0} work, {1} block, ratio {2:f}\n", new object[]
					{
						budgetInit - budget,
						nblock,
						(budgetInit - budget) / ((float)((nblock != 0) ? nblock : 1))
					});
				}
				// A negative budget means mainSort stopped early, so the whole block is re-sorted
				// with fallbackSort.
				if (budget < 0)
				{
					if (verb >= 2)
					{
						BZLibCommon.VPrintf("    too repetitive; using fallback sorting algorithm\n", new object[0]);
					}
					BlockSort.fallbackSort(ref s.arr1, ref s.arr2, ref ftab, nblock, verb);
				}
			}
			// Finds the sorted position of the rotation starting at index 0; the assertion fails
			// if it is absent.
			s.origPtr = -1;
			for (int i = 0; i < s.nblock; i++)
			{
				if (ptr[i] == 0U)
				{
					s.origPtr = i;
					break;
				}
			}
			BZLibCommon.AssertH(s.origPtr != -1, 1003);
		}

		private const int FALLBACK_QSORT_SMALL_THRESH = 10;

		private const int FALLBACK_QSORT_STACK_SIZE = 100;

		private const int MAIN_QSORT_SMALL_THRESH = 20;

		private const int MAIN_QSORT_DEPTH_THRESH = 14;

		private const int MAIN_QSORT_STACK_SIZE = 100;

		/// <summary>
		/// SETMASK is bit 21, used to flag a two-byte bucket in ftab as sorted; CLEARMASK is its
		/// complement.
		/// </summary>
		private const int SETMASK = 2097152;

		private const int CLEARMASK = -2097153;

		private const int BZ_N_RADIX = 2;

		private const int BZ_N_QSORT = 12;

		private const int BZ_N_SHELL = 18;

		private const int BZ_N_OVERSHOOT = 34;

		/// <summary>
		/// Gap sequence h=3h+1 for mainSimpleSort; it only uses gaps smaller than the range size.
		/// </summary>
		internal static int[] incs = new int[]
		{
			1,
			4,
			13,
			40,
			121,
			364,
			1093,
			3280,
			9841,
			29524,
			88573,
			265720,
			797161,
			2391484
		};
	}
}
