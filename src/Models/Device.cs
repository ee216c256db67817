/*
 * Bindable record describing one USB device for the WPF UI. Each property setter stores its value
 * and then calls OnPropertyChanged with the property's name, which raises PropertyChanged so bound
 * controls refresh. Every assignment notifies, even when the new value equals the old one, and no
 * setter validates or converts its input. All values are kept as strings except Point, which is an
 * IntPtr.
 */
using System;
using System.ComponentModel;

namespace WpfUsbDfu.Models {
    /// <summary>
    /// 设备信息
    /// </summary>
    public class Device : INotifyPropertyChanged {
        /// <summary>
        /// Until a setter runs, every string field is null and _Point is IntPtr.Zero, so bound
        /// views show empty values.
        /// </summary>
        private string _DeviceString;

        private string _Name;

        private IntPtr _Point;

        private string _Content;

        private string _Pid;

        private string _Vid;

        private string _Id;

        private string _Size;

        private string _Flash;

        /// <summary>
        /// The misspelling is carried into the property and its notification name, so bindings must
        /// use "Revisoin" to receive updates.
        /// </summary>
        private string _Revisoin;

        private string _Factory;

        private string _Product;

        private string _SerialNumber;

        private string _Type;

        /// <summary>
        /// 整个设备文本
        /// </summary>
        public string DeviceString {
            get => this._DeviceString;
            // Assigning first and notifying second means handlers that read the property see the
            // new value.
            set {
                this._DeviceString = value;
                // nameof keeps the event's property name tied to the property, so a rename cannot
                // leave bindings listening for a stale name.
                OnPropertyChanged(nameof(this.DeviceString));
            }
        }

        /// <summary>
        /// 设备名
        /// </summary>
        public string Name {
            get => this._Name;
            set {
                this._Name = value;
                OnPropertyChanged(nameof(this.Name));
            }
        }

        /// <summary>
        /// 指针
        /// </summary>
        public IntPtr Point {
            get => this._Point;
            set {
                this._Point = value;
                OnPropertyChanged(nameof(this.Point));
            }
        }

        /// <summary>
        /// 下拉分区内容
        /// </summary>
        public string Content {
            get => this._Content;
            set {
                this._Content = value;
                OnPropertyChanged(nameof(this.Content));
            }
        }

        /// <summary>
        /// pid
        /// </summary>
        public string Pid {
            get => this._Pid;
            set {
                this._Pid = value;
                OnPropertyChanged(nameof(this.Pid));
            }
        }

        /// <summary>
        /// vid
        /// </summary>
        public string Vid {
            get => this._Vid;
            set {
                this._Vid = value;
                OnPropertyChanged(nameof(this.Vid));
            }
        }

        /// <summary>
        /// id
        /// </summary>
        public string Id {
            get => this._Id;
            set {
                this._Id = value;
                OnPropertyChanged(nameof(this.Id));
            }
        }

        /// <summary>
        /// 总计大小
        /// </summary>
        public string Size {
            get => this._Size;
            set {
                this._Size = value;
                OnPropertyChanged(nameof(this.Size));
            }
        }

        /// <summary>
        /// 内部flash大小
        /// </summary>
        public string Flash {
            get => this._Flash;
            set {
                this._Flash = value;
                OnPropertyChanged(nameof(this.Flash));
            }
        }

        /// <summary>
        /// 修正
        /// </summary>
        public string Revisoin {
            get => this._Revisoin;
            set {
                this._Revisoin = value;
                OnPropertyChanged(nameof(this.Revisoin));
            }
        }

        /// <summary>
        /// 设备厂商
        /// </summary>
        public string Factory {
            get => this._Factory;
            set {
                this._Factory = value;
                OnPropertyChanged(nameof(this.Factory));
            }
        }

        /// <summary>
        /// 设备产品
        /// </summary>
        public string Product {
            get => this._Product;
            set {
                this._Product = value;
                OnPropertyChanged(nameof(this.Product));
            }
        }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string SerialNumber {
            get => this._SerialNumber;
            set {
                this._SerialNumber = value;
                OnPropertyChanged(nameof(this.SerialNumber));
            }
        }

        /// <summary>
        /// 因故为stm32目标boot和stm32目标app(boot_id!=rm32)
        /// 还是stm32扩展或stm32未知目标(扩展boot)
        /// stm32目标启动(boot_id==rm32)
        /// stm32目标app(boot_id!=rm32)
        /// stm32未知目标app(扩展boot)
        /// stm32扩展目标启动(扩展boot)
        /// stm32扩展目标app(扩展boot)
        /// </summary>
        public string Type {
            // Type is a free string; nothing here checks it against the cases listed above.
            get => this._Type;
            set {
                this._Type = value;
                OnPropertyChanged(nameof(this.Type));
            }
        }

        /// <summary>
        /// Being protected internal virtual, it can be called from within this assembly or by
        /// subclasses, and overridden to change how notifications go out.
        /// </summary>
        protected internal virtual void OnPropertyChanged(string propertyName) {
            // The null-conditional call makes raising with no subscribers a no-op instead of an
            // exception.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Every property setter above raises this event through OnPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
