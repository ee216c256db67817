/*
 * Plain holder for a product's memory layout. It keeps a type name and, for the flash, SRAM and
 * options areas, a size plus start and end addresses, all as unparsed strings. Other areas go in
 * OtherAddress as a list of string lists. Unlike Device it raises no change notifications, so a
 * WPF binding will not refresh when a property is set after binding.
 */
using System.Collections.Generic;

namespace WpfUsbDfu.Models {
    public class ProductModel {
        private string type;

        private string flash;

        private string flashStartAddress;

        private string flashEndAddress;

        private string sram;

        private string sramStartAddress;

        private string sramEndAddress;

        private string options;

        private string optionsStartAddress;

        private string optionsEndAddress;

        /// <summary>
        /// 其他分区起始地址
        /// </summary>
        private List<List<string>> otherAddress;

        /// <summary>
        /// Creates an empty model; every field stays null until its setter is called.
        /// </summary>
        public ProductModel () {
        }

        public string Type {
            get => this.type;
            set => this.type = value;
        }

        public string Flash {
            get => this.flash;
            set => this.flash = value;
        }

        public string FlashStartAddress {
            get => this.flashStartAddress;
            set => this.flashStartAddress = value;
        }

        public string FlashEndAddress {
            get => this.flashEndAddress;
            set => this.flashEndAddress = value;
        }

        public string SRAM {
            get => this.sram;
            set => this.sram = value;
        }

        public string SRAMStartAddress {
            get => this.sramStartAddress;
            set => this.sramStartAddress = value;
        }

        public string SRAMEndAddress {
            get => this.sramEndAddress;
            set => this.sramEndAddress = value;
        }

        public string Options {
            get => this.options;
            set => this.options = value;
        }

        public string OptionsStartAddress {
            get => this.optionsStartAddress;
            set => this.optionsStartAddress = value;
        }

        public string OptionsEndAddress {
            get => this.optionsEndAddress;
            set => this.optionsEndAddress = value;
        }

        /// <summary>
        /// The setter stores the caller's list reference, so later changes to that list are seen
        /// through this property.
        /// </summary>
        public List<List<string>> OtherAddress {
            get => this.otherAddress;
            set => this.otherAddress = value;
        }
    }
}
