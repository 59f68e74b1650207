/*
 * Pairs a bit-array DTO with its value descriptions and turns them into a bindable item whose
 * choices come from those descriptions and whose selection starts empty.
 */
using CoreLib.Wpf.Mvvm;
using CoreLib.Wpf.Mvvm.Models;
using ValmeTor.Models;
using System.Collections.Generic;

namespace ValmeTor.ViewModels
{
    internal class BitArrayBox
    {
        private BitArrayDTO bitArray;
        private Dictionary<string, ValueDescription> bitArrayDescription2;

        public BitArrayBox(BitArrayDTO bitArray, Dictionary<string, ValueDescription> bitArrayDescription2)
        {
            this.bitArray = bitArray;
            this.bitArrayDescription2 = bitArrayDescription2;
        }

        public BitArrayItem ToItem()
        {
            var e = bitArray;
            // Each call converts the description dictionary anew, so every ToItem returns a
            // separate item with its own selection.
            var d2 = bitArrayDescription2.GetBitArrayDescriptionViewModel();

            return new BitArrayItem(e, d2);
        }
    }

    internal class BitArrayItem : BaseViewModel
    {
        /// <summary>
        /// Null means nothing is selected yet.
        /// </summary>
        private int? selectValue;

        public BitArrayItem(BitArrayDTO e, ComboxItemViewModel<string>[] d2)
        {
            E = e;
            D2 = d2;
        }

        public BitArrayDTO E { get; }

        public ComboxItemViewModel<string>[] D2 { get; }

        public int? SelectValue
        {
            get => selectValue;
            set => SetProperty(ref selectValue, value);
        }
    }
}
