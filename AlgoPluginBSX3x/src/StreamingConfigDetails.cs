/*
 * Groups an index, a float flag, a DataType and three callbacks, each filling a BaseData of Int16,
 * float or Int64.
 */
using System;
using AlgoPluginInterface;

namespace AlgoPluginBSX3x
{
    class StreamingConfigDetails
    {
        public int Index;
        public bool IsFloatData;
        public DataType DataType;
        public GetDataDelegate GetDataFunction;        
        public GetFloatDataDelegate GetFloatDataFunction;
        public GetData64Delegate GetData64Function;
        /// <summary>
        /// Passing by ref lets a callback assign the caller's variable itself, not only change its
        /// contents.
        /// </summary>
        public delegate void GetDataDelegate(ref BaseData<Int16> data);
        public delegate void GetFloatDataDelegate(ref BaseData<float> data);
        public delegate void GetData64Delegate(ref BaseData<Int64> data);
    }
}
