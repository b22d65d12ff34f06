/*
 * Builds random codes from an allowed character set using a cryptographic random source.
 * GenerateCode picks a length, then fills each position with a uniformly chosen character. When
 * repeats are off, it removes each picked character from the pool before the next pick. Next turns
 * four random bytes into an unbiased integer in [minValue, maxValue).
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace LanriZa.Portal.Application.Generator
{
    public class CodeGenerator
    {
        private int minLength = 10;
        private int maxLength = 10;
        private bool allowRepeat = false;
        /// <summary>
        /// 34 characters: the letters without O and the digits without 0.
        /// </summary>
        private string allowedChars = "ABCDEFGHIJKLMNPQRSTUVWXYZ123456789";

        public int MinLength
        {
            get { return minLength; }
            set
            {
                if (value <= 0)
                {
                    throw new Exception("Minimal length should be positive number greater than 0");
                }

                minLength = value;
            }
        }

        public int MaxLength
        {
            get { return maxLength; }
            set { maxLength = value; }
        }

        public bool AllowRepeat
        {
            get { return allowRepeat; }
            set { allowRepeat = value; }
        }

        public string AllowedChars
        {
            get { return allowedChars; }
            set { allowedChars = value; }
        }

        public string GenerateCode()
        {
            using (var chars = RandomNumberGenerator.Create())
            {
                if (minLength > maxLength)
                {
                    throw new Exception("Min length should be less than or equal to max length");
                }

                // Next's upper bound is exclusive, so MinLength 8 with MaxLength 12 gives a length
                // of 8 to 11. When both are equal, as with the default 10, the range is 0 and Next
                // returns that value.
                var _length = Next(chars, minLength, maxLength);

                // The check runs even when repeats are allowed. Without repeats, each position
                // removes a character from the pool.
                if (allowedChars.Length < _length)
                {
                    throw new Exception("Array with allowed characters is smaller than the desired code length");
                }

                var arrChars = allowedChars.ToCharArray();
                var codeChars = new char[_length];

                for (var i = 0; i <= _length - 1; i++)
                {
                    // get a random character from given charset
                    var randomChar = Next(chars, 0, arrChars.Length);
                    // add it to the code
                    codeChars[i] = arrChars[randomChar];

                    if (!allowRepeat)
                    {
                        // remove random char from array so it can not be used again
                        arrChars = arrChars.Where(e => e != codeChars[i]).ToArray();
                    }
                }

                return new string(codeChars);
            }
        }

        private static int Next(RandomNumberGenerator random, int minValue, int maxValue)
        {
            var range = (long)maxValue - minValue;
            if (range <= 0)
            {
                return minValue;
            }

            // Rejection sampling: bucket is the largest multiple of range not above 2^32, so the
            // modulo below is uniform. For range 34, bucket is 4294967278 and the 18 highest
            // samples are redrawn.
            var bucket = (0x100000000L / range) * range;
            var bytes = new byte[4];
            long sample;
            do
            {
                random.GetBytes(bytes);
                sample = BitConverter.ToUInt32(bytes, 0);
            } while (sample >= bucket);

            return (int)(minValue + sample % range);
        }
    }
}
